/*
 * Pairs a list of crossings with the color used to highlight them, and is hidden from COM.
 */
namespace PririTor 
{
    using System.Drawing;
    using System.Collections.Generic;
    using Com.Sas.Ses.OfficeIntegration.Model;
    using Com.Sas.Ses.OfficeIntegration.View;

    [System.Runtime.InteropServices.ComVisible(false)]
    public struct CellHiliteInfo
    {
        public List<Crossing> crossings;
        public Color hiliteColor;
    }
}
