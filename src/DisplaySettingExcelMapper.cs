/*
 * Converts between LocationDisplaySetting objects and Excel formatting, in both directions.
 * createWorkbookStyleFromLocationDisplaySetting builds or updates a named workbook style, and
 * setRangeFromLocationDisplaySetting applies a named style to a range and then lays explicit
 * settings over it. getLocationDisplaySettingFromRange does the reverse: it reads a range and
 * records only the sections that differ from the range's own style. The settings store enum
 * members as strings, so the map* helpers parse those names back into interop enum values and fall
 * back to a fixed default when a name is null or not defined. Names are written out with
 * Enum.GetName, so a value that has no enum name is stored as null and later comes back as the
 * helper's default.
 */
using Microsoft.Office.Interop.Excel;
using Style = Microsoft.Office.Interop.Excel.Style;
using Com.Sas.Ses.OfficeIntegration.View;
using System;
using System.Collections;
using SAS.Shared.MSOffice;

namespace PririTor
{
    class DisplaySettingExcelMapper
    {
        /// <summary>
        /// Gets the target style by looking up styleName when changeExistingStyle is true, or by
        /// adding it. Either path creates a new style if none exists. If the lookup or add throws a
        /// COMException, the method returns with nothing changed. The outer empty catch swallows
        /// any other exception, so a failure partway through can leave a style only partly written.
        /// Each settings section (borders, interior, font, general) is applied only when it is
        /// non-null.
        /// </summary>
        public static void createWorkbookStyleFromLocationDisplaySetting(Workbook wb, string styleName, LocationDisplaySetting lds, bool changeExistingStyle = false)
        {
            WorksheetProtectionManager wksProtection = new WorksheetProtectionManager(wb);
            try
            {
                Style wbStyle;
                try
                {
                    // Turned on only around the style lookup and add. The finally block sets it
                    // back to false on every path, including the early return.
                    Reflector.SuppressExceptionReporting = true;
                    if (changeExistingStyle)
                    {
                        // A null result means the named style does not exist yet, so it is created
                        // instead of updated.
                        Style tmp = ApplicationController.getExcelStyle(wb, styleName);
                        if (tmp == null)
                        {
                            wbStyle = wb.Styles.Add(styleName, System.Reflection.Missing.Value);
                        }
                        else
                        {
                            wbStyle = tmp;
                        }
                    }
                    else
                    {
                        wbStyle = wb.Styles.Add(styleName, System.Reflection.Missing.Value);
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Gives up silently; the finally block still runs before the method returns.
                    return;
                }
                finally
                {
                    Reflector.SuppressExceptionReporting = false;
                }

                if (lds.borders != null)
                {
                    foreach (BorderDisplaySetting bds in lds.borders)
                    {
                        // Style borders are addressed through the Constants enum rather than
                        // XlBordersIndex. An unknown or null location name falls back to xlBottom,
                        // so such a border is applied to the bottom edge.
                        Microsoft.Office.Interop.Excel.Constants location = mapStyleLocation(bds.location);
                        // Only the four edge positions are written to a style; any other location
                        // that parses is skipped. The Constants value is then cast numerically to
                        // XlBordersIndex to index the style's Borders.
                        if (location == Microsoft.Office.Interop.Excel.Constants.xlLeft || location == Microsoft.Office.Interop.Excel.Constants.xlTop || location == Microsoft.Office.Interop.Excel.Constants.xlBottom || location == Microsoft.Office.Interop.Excel.Constants.xlRight)
                        {
                            Border b = wbStyle.Borders[(XlBordersIndex)location];

                            b.LineStyle = mapLine(bds.line);
                            b.Weight = mapWeight(bds.weight);
                            b.ColorIndex = bds.color;
                        }
                    }
                }
                if (lds.interior != null)
                {
                    // Colour and pattern-colour indexes are copied as raw integers. The pattern
                    // name goes through mapPattern, so an unknown name becomes a solid pattern.
                    wbStyle.Interior.ColorIndex = lds.interior.color;
                    wbStyle.Interior.Pattern = mapPattern(lds.interior.pattern);
                    wbStyle.Interior.PatternColorIndex = lds.interior.patternColor;
                }
                if (lds.font != null)
                {
                    wbStyle.Font.Bold = lds.font.bold;
                    wbStyle.Font.Italic = lds.font.italic;
                    wbStyle.Font.ColorIndex = lds.font.color;
                    wbStyle.Font.Name = lds.font.name;
                    wbStyle.Font.Size = lds.font.size;
                    // Underline is stored as a name; null or unknown maps to no underline.
                    wbStyle.Font.Underline = mapUnderline(lds.font.underline);
                    wbStyle.Font.Strikethrough = lds.font.strikethrough;
                    wbStyle.Font.Superscript = lds.font.superscript;
                    wbStyle.Font.Subscript = lds.font.subscript;
                }
                if (lds.general != null)
                {
                    wbStyle.HorizontalAlignment = DisplaySettingExcelMapper.mapHorizontalAlignment(lds.general.horizontalAlignment);
                    wbStyle.VerticalAlignment = DisplaySettingExcelMapper.mapVerticalAlignment(lds.general.verticalAlignment);
                    wbStyle.WrapText = lds.general.wrapText;
                    string f = lds.general.numberFormat;
                    // A null or empty number format leaves the style's existing format unchanged.
                    // setRangeFromLocationDisplaySetting, by contrast, assigns it unconditionally.
                    if (f != null && f.Length > 0)
                    {
                        wbStyle.NumberFormat = lds.general.numberFormat;
                    }
                }
            }
            catch
            {
            }
        }


        /**
         * Sets the range's style settings to what is in the given Location Display Settings
         */
        public static void setRangeFromLocationDisplaySetting(Range range, LocationDisplaySetting lds, Workbook wb)
        {
            // A null setting leaves the range untouched.
            if (lds == null) 
            {
                return;
            }
            // set style first
            if (lds.style != null && lds.style.Length > 0 && lds.style.CompareTo("") != 0 && wb != null)
            {
                // Applying the named style resets the range's formatting to that style. This is
                // why every explicit section below must be written after it.
                ApplicationController.setExcelStyle(wb, lds.style, range);
            }

            // this must be set after style to make sure these explicit styles aren't overwritten
            if (lds.borders != null)
            {
                // Row and column counts drive the guard on inside borders below.
                int colCt= range.Columns.Count;
                int rowCt = range.Rows.Count;
                foreach (BorderDisplaySetting bds in lds.borders)
                {
                    // An unknown or null location name falls back to the bottom edge.
                    XlBordersIndex location = DisplaySettingExcelMapper.mapLocation(bds.location);
                    
                    // see bug 582187
                    // Horizontal xlInsideHorizontal cannot be deleted if there is only a single row range, 
                    // and Vertical xlInsideVertical cannot be deleted if there is only a single column range.
                    if ((rowCt > 1 || location !=  XlBordersIndex.xlInsideHorizontal) &&
                         (colCt > 1 || location != XlBordersIndex.xlInsideVertical))
                    
                    {
                        Border b = range.Borders[location];

                        b.LineStyle = mapLine(bds.line);
                        b.Weight = mapWeight(bds.weight);
                        b.ColorIndex = bds.color;
                    }
                }
            }
            if (lds.interior != null)
            {
                range.Interior.ColorIndex = lds.interior.color;
                range.Interior.Pattern = mapPattern(lds.interior.pattern);
                range.Interior.PatternColorIndex = lds.interior.patternColor;
            }
            if (lds.font != null)
            {
                range.Font.Bold = lds.font.bold;
                range.Font.Italic = lds.font.italic;
                range.Font.ColorIndex = lds.font.color;
                range.Font.Name = lds.font.name;
                range.Font.Size = lds.font.size;
                range.Font.Underline = mapUnderline(lds.font.underline);
                range.Font.Strikethrough = lds.font.strikethrough;
                range.Font.Superscript = lds.font.superscript;
                range.Font.Subscript = lds.font.subscript;
            }
            if (lds.general != null)
            {
                range.HorizontalAlignment = mapHorizontalAlignment(lds.general.horizontalAlignment);
                range.VerticalAlignment = mapVerticalAlignment(lds.general.verticalAlignment);
                range.WrapText = lds.general.wrapText;
                // Written even when null or empty, unlike in the workbook-style method.
                range.NumberFormat = lds.general.numberFormat;
            }
        }

        /**
         * Returns a LocationDisplaySetting based on the values in the Range
         * This will do this based on the Excel interior and font properties and the location of any borders in the range.
         * If there are no modified properties, null is returned.
         */
        public static LocationDisplaySetting getLocationDisplaySettingFromRange(Range r, String defaultStyleName)
        {
            // The range's style is the baseline; a section is captured only where the range
            // departs from it.
            Style rangeStyle = r.Style;
            if (rangeStyle == null) return null;

            // Every XlBordersIndex member name is visited, including the diagonal and inside
            // positions.
            Array locationArray = Enum.GetNames(typeof(XlBordersIndex));
            ArrayList borderArray = new ArrayList();
            BorderDisplaySetting[] borders = null;
            InteriorDisplaySetting interior = null;
            FontDisplaySetting font = null;
            GeneralDisplaySetting general = null;            

            // borders
            for (int i = 0; i < locationArray.Length; i++)
            {
                string l = (string)locationArray.GetValue(i);
                XlBordersIndex location = (XlBordersIndex)Enum.Parse(typeof(XlBordersIndex), l, true);

                // see bug 582187, and comment in setRangeFromLocationDisplaySetting()
                if ((location != XlBordersIndex.xlInsideHorizontal && location != XlBordersIndex.xlInsideVertical) || r.Borders.Count >= locationArray.Length)
                {
                    Border b = r.Borders[location];
                    Border bs = rangeStyle.Borders[location];

                    // A border counts as modified only if its line style or weight differs from
                    // the style's. A style value of DBNull skips that comparison, and a colour
                    // difference alone does not record the border.
                    if ((!(bs.LineStyle is DBNull) && !b.LineStyle.Equals(bs.LineStyle)) ||
                        (!(bs.Weight is DBNull) && !b.Weight.Equals(bs.Weight)))
                    {
                        BorderDisplaySetting bds = new BorderDisplaySetting();

                        bds.location = l;
                        // Enum.GetName returns null for a value with no matching member. mapLine
                        // turns that null back into xlContinuous when the setting is applied.
                        bds.line = Enum.GetName(typeof(XlLineStyle), b.LineStyle);
                        bds.weight = Enum.GetName(typeof(XlBorderWeight), b.Weight);
                        // A DBNull ColorIndex, which can happen for mixed-format ranges, is
                        // recorded as the automatic colour.
                        bds.color = b.ColorIndex is DBNull ? (int)XlColorIndex.xlColorIndexAutomatic : (int)b.ColorIndex;

                        borderArray.Add(bds);
                    }
                }
            }
            if (borderArray.Count > 0)
            {
                borders = (BorderDisplaySetting[])borderArray.ToArray(typeof(BorderDisplaySetting));
            }

            // interior
            if ((!(rangeStyle.Interior.ColorIndex is DBNull) && !r.Interior.ColorIndex.Equals(rangeStyle.Interior.ColorIndex)) ||
                (!(rangeStyle.Interior.Pattern is DBNull) && !r.Interior.Pattern.Equals(rangeStyle.Interior.Pattern)) ||
                (!(rangeStyle.Interior.PatternColorIndex is DBNull) && !r.Interior.PatternColorIndex.Equals(rangeStyle.Interior.PatternColorIndex)))
            {
                interior = new InteriorDisplaySetting();
            
                interior.color = (int)r.Interior.ColorIndex;
                interior.pattern = Enum.GetName(typeof(XlPattern), r.Interior.Pattern);
                interior.patternColor = (int)r.Interior.PatternColorIndex;
            }


            // font
            if ((!(rangeStyle.Font.Bold is DBNull) && !r.Font.Bold.Equals(rangeStyle.Font.Bold)) ||
                (!(rangeStyle.Font.Italic is DBNull) && !r.Font.Italic.Equals(rangeStyle.Font.Italic)) ||
                (!(rangeStyle.Font.ColorIndex is DBNull) && !r.Font.ColorIndex.Equals(rangeStyle.Font.ColorIndex)) ||
                (!(rangeStyle.Font.Name is DBNull) && !r.Font.Name.Equals(rangeStyle.Font.Name)) ||
                (!(rangeStyle.Font.Size is DBNull) && !r.Font.Size.Equals(rangeStyle.Font.Size)) ||
                (!(rangeStyle.Font.Underline is DBNull) && !r.Font.Underline.Equals(rangeStyle.Font.Underline)) ||
                (!(rangeStyle.Font.Strikethrough is DBNull) && !r.Font.Strikethrough.Equals(rangeStyle.Font.Strikethrough)) ||
                (!(rangeStyle.Font.Superscript is DBNull) && !r.Font.Superscript.Equals(rangeStyle.Font.Superscript)) ||
                (!(rangeStyle.Font.Subscript is DBNull) && !r.Font.Subscript.Equals(rangeStyle.Font.Subscript)))
            {
                font = new FontDisplaySetting();
                
                font.bold = (bool)r.Font.Bold;
                font.italic = (bool)r.Font.Italic;
                font.color = (int)r.Font.ColorIndex;
                font.name = (string)r.Font.Name;
                font.size = (double)r.Font.Size;
                font.underline = Enum.GetName(typeof(XlUnderlineStyle), r.Font.Underline);
                font.strikethrough = (bool)r.Font.Strikethrough;
                font.superscript = (bool)r.Font.Superscript;
                font.subscript = (bool)r.Font.Subscript;
            }


            // general
            if (!((XlHAlign)r.HorizontalAlignment).Equals(rangeStyle.HorizontalAlignment) ||
                !((XlVAlign)r.VerticalAlignment).Equals(rangeStyle.VerticalAlignment) ||
                !r.WrapText.Equals(rangeStyle.WrapText) ||
                !r.NumberFormat.Equals(rangeStyle.NumberFormat))
            {
                general = new GeneralDisplaySetting();
                
                general.horizontalAlignment = Enum.GetName(typeof(XlHAlign), r.HorizontalAlignment);
                general.verticalAlignment = Enum.GetName(typeof(XlVAlign), r.VerticalAlignment);
                general.wrapText = (bool)r.WrapText;
                general.numberFormat = (string)r.NumberFormat;
            }

            // create the LocationDisplaySetting
            if (borders != null || interior != null || font != null || general != null || r.Style.Name.CompareTo(defaultStyleName) != 0)
            {
                return new LocationDisplaySetting()
                {
                    borders = borders, 
                    interior = interior, 
                    font = font, 
                    general = general, 
                    style = r.Style.Name
                };                
            }
            else
            {
                return null;
            }
        }

        public static LocationDisplaySetting getLocationDisplaySettingFromRange(Range r)
        {
            // Passes an empty default style name, so the result depends on the name comparison at
            // the end of the two-argument overload.
            return getLocationDisplaySettingFromRange(r, "");
        }

        /// <summary>
        /// Enum.IsDefined with a string is case-sensitive, so the ignoreCase flag in Parse never
        /// changes the outcome. For example, "xlDash" gives XlLineStyle.xlDash, while "XLDASH" or
        /// null gives xlContinuous.
        /// </summary>
        public static XlLineStyle mapLine(string line)
        {
            if (line != null && Enum.IsDefined(typeof(XlLineStyle), line))
            {
                return (XlLineStyle)Enum.Parse(typeof(XlLineStyle), line, true);
            }
            else
            {
                return XlLineStyle.xlContinuous;
            }
        }
        /// <summary>
        /// Same exact-name check; anything unrecognised becomes the bottom edge.
        /// </summary>
        public static XlBordersIndex mapLocation(string location)
        {
            if (location != null && Enum.IsDefined(typeof(XlBordersIndex), location))
            {
                return (XlBordersIndex)Enum.Parse(typeof(XlBordersIndex), location, true);
            }
            else
            {
                return XlBordersIndex.xlEdgeBottom;
            }
        }
        /// <summary>
        /// Parses against the whole Constants enum, so names that are not positions can parse too.
        /// The caller's edge check filters those out.
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Constants mapStyleLocation(string location)
        {
            if (location != null && Enum.IsDefined(typeof(Microsoft.Office.Interop.Excel.Constants), location))
            {
                return (Microsoft.Office.Interop.Excel.Constants)Enum.Parse(typeof(Microsoft.Office.Interop.Excel.Constants), location, true);
            }
            else
            {
                return Microsoft.Office.Interop.Excel.Constants.xlBottom;
            }
        }
        /// <summary>
        /// Unrecognised or null weight names default to xlMedium.
        /// </summary>
        public static XlBorderWeight mapWeight(string weight)
        {
            if (weight != null && Enum.IsDefined(typeof(XlBorderWeight), weight))
            {
                return (XlBorderWeight)Enum.Parse(typeof(XlBorderWeight), weight, true);
            }
            else
            {
                return XlBorderWeight.xlMedium;
            }
        }
        /// <summary>
        /// Unrecognised or null pattern names default to a solid fill.
        /// </summary>
        public static XlPattern mapPattern(string pattern)
        {
            if (pattern != null && Enum.IsDefined(typeof(XlPattern), pattern))
            {
                return (XlPattern)Enum.Parse(typeof(XlPattern), pattern, true);
            }
            else
            {
                return XlPattern.xlPatternSolid;
            }
        }
        /// <summary>
        /// Unrecognised or null underline names default to no underline.
        /// </summary>
        public static XlUnderlineStyle mapUnderline(string underline)
        {
            if (underline != null && Enum.IsDefined(typeof(XlUnderlineStyle), underline))
            {
                return (XlUnderlineStyle)Enum.Parse(typeof(XlUnderlineStyle), underline, true);
            }
            else
            {
                return XlUnderlineStyle.xlUnderlineStyleNone;
            }
        }
        /// <summary>
        /// Unrecognised or null names default to General horizontal alignment.
        /// </summary>
        public static XlHAlign mapHorizontalAlignment(string horizontalAlignment)
        {
            if (horizontalAlignment != null && Enum.IsDefined(typeof(XlHAlign), horizontalAlignment))
            {
                return (XlHAlign)Enum.Parse(typeof(XlHAlign), horizontalAlignment, true);
            }
            else
            {
                return XlHAlign.xlHAlignGeneral;
            }
        }
        /// <summary>
        /// Unrecognised or null names default to bottom vertical alignment.
        /// </summary>
        public static XlVAlign mapVerticalAlignment(string verticalAlignment)
        {
            if (verticalAlignment != null && Enum.IsDefined(typeof(XlVAlign), verticalAlignment))
            {
                return (XlVAlign)Enum.Parse(typeof(XlVAlign), verticalAlignment, true);
            }
            else
            {
                return XlVAlign.xlVAlignBottom;
            }
        }
    }
}
