using System;
using System.Drawing;
using System.IO;

namespace SAS.FM.Images
{
    /// <summary>
    /// The shell's images. They are blank (transparent) placeholders made in code, of the size asked for
    /// (16 x 16 pixels when no size is given); an image's file name is its id with ".png".
    /// </summary>
    public static class Images
    {
        public enum IMAGEID
        {
            GRID = 1,
            FILTER = 2,
            PROMPT = 3,
            SLICER = 4,
            FILTER_INDICATOR = 10,
            FILTER_INDICATOR_WARNING = 11,
            HEADER_SORT = 12,
            HEADER_RANK = 13,
            SHOWDETAILAUDITTRAILICON = 20,
            COMMENT_INDICATOR = 37,
            CONTRIBUTING_COMMENT_INDICATOR = 38,
            BALLOON = 40,
            BALLOON_RED_DIAMOND_INDICATOR = 42,
        }

        private const int DefaultSize = 16;

        public static Bitmap GetBitmap(IMAGEID id)
        {
            return blank(DefaultSize, DefaultSize);
        }

        public static Image GetIconAsBitmap(IMAGEID id, int width, int height)
        {
            return blank(width, height);
        }

        /// <summary>A blank icon (32-bit, fully transparent) of the size asked for.</summary>
        public static Icon GetIcon(IMAGEID id, int width, int height)
        {
            using (MemoryStream ms = new MemoryStream(blankIcon(width, height)))
                return new Icon(ms);
        }

        public static string GetImageName(IMAGEID id)
        {
            return id.ToString() + ".png";
        }

        private static Bitmap blank(int width, int height)
        {
            Bitmap bmp = new Bitmap(Math.Max(width, 1), Math.Max(height, 1), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
                g.Clear(Color.Transparent);
            return bmp;
        }

        /// <summary>The bytes of an .ico file with one 32-bit image whose pixels and mask are all transparent.</summary>
        private static byte[] blankIcon(int width, int height)
        {
            width = Math.Min(Math.Max(width, 1), 255);
            height = Math.Min(Math.Max(height, 1), 255);
            int pixels = width * height * 4;
            int mask = ((width + 31) / 32) * 4 * height;
            int imageSize = 40 + pixels + mask;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                // ICONDIR
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                // ICONDIRENTRY
                w.Write((byte)width); w.Write((byte)height); w.Write((byte)0); w.Write((byte)0);
                w.Write((short)1); w.Write((short)32); w.Write(imageSize); w.Write(6 + 16);
                // BITMAPINFOHEADER (height counts the image and its mask)
                w.Write(40); w.Write(width); w.Write(height * 2); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(pixels + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                // transparent pixels, then the AND mask (1 = transparent)
                w.Write(new byte[pixels]);
                byte[] andMask = new byte[mask];
                for (int i = 0; i < mask; i++)
                    andMask[i] = 0xFF;
                w.Write(andMask);
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
