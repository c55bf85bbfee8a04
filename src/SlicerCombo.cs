using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Microsoft.Office.Interop.Excel;
using System.Collections;
using System.Resources;
using SAS.Shared.MSOffice;

namespace PririTor
{
    /// <remarks>
    /// SlicerCombo combo cell area for the pop up selector of slicers.
    /// <para>
    /// This will be the area on the spreadsheet that shows "Select..." however, in the future, could
    /// also show the current metadata selection which is combined with the multi line slicer which pops up.
    /// </para>
    /// </remarks>
    public class SlicerCombo
    {
        /// <value> Accessor that gets the name of the slicer button shape. </value>
        /// <returns> The name or empty string if not defined. </returns>
        public string name
        {
            get
            {
                if (_combo != null)
                {
                    return _combo.Name;
                }
                return "";
            }
        }

        /// <value> Accessor to the slicer chunk that we're representing. </value>
        /// <returns> The slicer chunk. </returns>
        public SlicerChunk chunk
        {
            get { return this._chunk; }
            set { this._chunk = value; }
        }
        private SlicerChunk _chunk;

        /// <value> Accessor to the ordinal which is the slicer chunk ordinal (Index Value) we reference and dislpay when clicked. </value>
        /// <returns> The zero-based ordinal. </returns>
        public int ordinal
        {
            get { return this._ordinal; }
            set { this._ordinal = value; }
        }
        private int _ordinal;

        Shape _combo = null;
        TableController _tc = null;
        ResourceManager _rmT;

        /// <summary>Constructs a Slicer Combo.</summary>
        /// <param name="chunk">the slicer chunk for us to reference.</param>
        /// <param name="ordinal">the ordinal of the slicer, so we know what to display and what to return when clicked. Index Value</param>
        public SlicerCombo(SlicerChunk chunk, TableController tc, Shape combo, int ordinal)
        {
            // Button size and caption come from the Translate resources in this assembly.
            _rmT = new ResourceManager(this.GetType().Namespace + ".Translate",
                this.GetType().Assembly);

            this._chunk = chunk;
            this._tc = tc;
            this._ordinal = ordinal;

            // With no existing shape a new button is created on the table's worksheet. Otherwise
            // the given shape is adopted as it is.
            if (combo == null)
            {
                Worksheet ws = _tc.getWorksheet();
                // The button is created at zero size; resize() positions and sizes it below.
                _combo = ws.Shapes.AddFormControl(XlFormControl.xlButtonControl, 0, 0, 0, 0);
                // The shape name is the view name plus the slicer identifier plus the ordinal. The
                // callback and cleanup find the button by this name.
                _combo.Name = getInternalSlicerName(_tc, _ordinal);
                int nShapes = ws.Shapes.Count;
                Global.DebugMessage("Worksheet " + ws.Name + " has " + nShapes + " shapes.", Global.DebugMessageLevel.HIGH);
                Global.DebugMessage("Created " + _combo.Name + ".", Global.DebugMessageLevel.HIGH);

                // In office 2013 on Windows 8.1 and 10 the code in resize() to set the size/position can fail because the worksheet is hidden.
                // Workaround so that will succeed is the worksheet here can never be hidden as the Add command above will fail if they are in a hidden ws.
                if (ws.Visible != XlSheetVisibility.xlSheetVisible)
                {
                    // Workaround leaves a ws active probably on the hidden ws.
                    Com.Sas.Ses.OfficeIntegration.View.Table t = _tc.view as Com.Sas.Ses.OfficeIntegration.View.Table;
                    // Marks the view so the refresh this triggers does not create the slicer cell
                    // again.
                    if (t != null)
                    {
                        // Prevent recursive call to slicer cell created here on refresh later.
                        t.viewNeedsRefresh(false, true , false, false);
                    }
                    // Get handle, save active ws and anything else that will change and restore it later.
                    Microsoft.Office.Interop.Excel.Application app = ws.Application;
                    ApplicationController.AddRefComObject(app, "VA");
                    object aws = app.ActiveSheet;
                    Microsoft.Office.Interop.Excel.Worksheet tmpWs = (Microsoft.Office.Interop.Excel.Worksheet)aws;
                    object s = app.Selection; // Range object if cells selected else not a Range object .
                    Microsoft.Office.Interop.Excel.Range ac = app.ActiveCell;
                    ApplicationController.ReleaseComObject(app, "VA");

                    // Restore active ws, selected cells and active cell.
                    tmpWs.Activate();
                    Helper.ReleaseComObject("SlicerCombo SlicerCombo hidden ws - Excel.Worksheet", aws);
                    // Selection is only a Range when cells are selected. Other selections, such as
                    // a shape, are not restored.
                    if (s is Microsoft.Office.Interop.Excel.Range)
                    {
                        ((Microsoft.Office.Interop.Excel.Range)s).Select();
                    }
                    ac.Activate();
                }
                else
                {
                    // Failures setting PrintObject and LockedText are only traced. The button is
                    // still created.
                    try
                    {
                        object controlFormat = _combo.ControlFormat;
                        Reflector.SetProp(controlFormat, "PrintObject", new object[] { false });
                        Reflector.SetProp(controlFormat, "LockedText", new object[] { true });
                    }
                    catch (Exception e)
                    {
                        Global.TraceException(e, "SlicerCombo controlFormat", Global.DebugMessageLevel.LOW);
                    }
                    // Restore the select which resets it back to "Select..." after adding slicer cell.
                    // This can't be done at the same point were we restore others because ws needs to be active.
                    Microsoft.Office.Interop.Excel.Application app = ws.Application;
                    ApplicationController.AddRefComObject(app, "V");
                    object aws = app.ActiveSheet;
                    Microsoft.Office.Interop.Excel.Worksheet tmpWs = (Microsoft.Office.Interop.Excel.Worksheet)aws;
                    object s = app.Selection; // Range object if cells selected else not a Range object .
                    Microsoft.Office.Interop.Excel.Range ac = app.ActiveCell;
                    // The target sheet must be active so the new button can be selected and its
                    // caption set through the selection.
                    ws.Activate();
                    _combo.Select();
                    Reflector.SetProp(app.Selection, "Caption", new object[] { _rmT.GetString("SlicerButtonText") });
                    ((Microsoft.Office.Interop.Excel.Range)ws.Cells[1, 1]).Select();
                    ApplicationController.ReleaseComObject(app, "V");

                    // Restore active ws, selected cells and active cell.
                    tmpWs.Activate();
                    Helper.ReleaseComObject("SlicerCombo SlicerCombo - Excel.Worksheet", aws);
                    if (s is Microsoft.Office.Interop.Excel.Range)
                    {
                        ((Microsoft.Office.Interop.Excel.Range)s).Select();
                    }
                    ac.Activate();
                }
            }
            else
            {
                _combo = combo;
            }

            // xlMove keeps the button with its cell when rows or columns are inserted, without
            // resizing it.
            _combo.Placement = XlPlacement.xlMove;
            // Clicking the button runs the named slicer callback macro.
            _combo.OnAction = Constants.FMSConstantSlicerCallbackName;

            this.resize();

            // The table controller's array is rebuilt with this combo appended. A null or empty
            // array starts a new list.
            ArrayList arr;
            if (null != _tc.slicerCombos && _tc.slicerCombos.Length > 0)
            {
                arr = new ArrayList(_tc.slicerCombos);
            }
            else
            {
                arr = new ArrayList();
            }

            arr.Add(this);
            _tc.slicerCombos = (SlicerCombo[])arr.ToArray(typeof(SlicerCombo));
        }

        private Microsoft.Office.Interop.Excel.Range computeSlicerLocation(Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            SlicerChunk chunk = this._chunk;
            // Sheet row of this slicer's button: table origin plus chunk offset plus member row,
            // each one-based, hence the two minus ones. E.g. table row 5, chunk startRow 2, member
            // row 3 gives 5+2-1+3-1 = 8.
            int row = _tc.row + _chunk.startRow - 1 + chunk.getMemberRow(_ordinal) - 1;
            int col = _tc.column + _chunk.startColumn - 1 + chunk.getMemberColumn(_ordinal) - 1;
            Microsoft.Office.Interop.Excel.Range alignRangeTopLeft = (Microsoft.Office.Interop.Excel.Range)ws.Cells[row, col];
            Microsoft.Office.Interop.Excel.Range alignRangeBottomRight = (Microsoft.Office.Interop.Excel.Range)ws.Cells[row, col];
            Microsoft.Office.Interop.Excel.Range alignRange = ws.get_Range(alignRangeTopLeft, alignRangeBottomRight);
            return alignRange;
        }

        private void _combo_Click(System.Object sender, System.EventArgs e)
        {
            Global.DebugMessage("combo:Click " + this, Global.DebugMessageLevel.MEDIUM);
            _tc.selectSlicerCell(this, _ordinal);
            _tc.slicerSelect(_combo.Name);
        }

        public static string getInternalSlicerName(TableController parmTC, int slicerOrdinal)
        {
            return parmTC.view.name + Constants.FMSConstantSlicerIdentifier + slicerOrdinal;
        }

        public void cleanup()
        {
            if (_combo != null)
            {
                try
                {
                    if (_tc != null)
                    {
                        Worksheet ws = _tc.getWorksheet();
                        if (ws != null)
                        {
                            Microsoft.Office.Interop.Excel.Application app = ws.Application;
                            ApplicationController.AddRefComObject(app, "W");
                            Workbook wb = app.ActiveWorkbook;
                            Global.DebugMessage("Workbook " + wb.Name + ", ", Global.DebugMessageLevel.HIGH);
                            Helper.ReleaseComObject("SlicerCombo cleanup - Excel.Workbook", wb);
                            ApplicationController.ReleaseComObject(app, "W");

                            int nShapes = ws.Shapes.Count;
                            Global.DebugMessage("Worksheet " + ws.Name + " has " + nShapes + " shapes.", Global.DebugMessageLevel.HIGH);
                        }
                    }
                    // Logging in the try above only reports workbook and shape counts. Failures
                    // there are swallowed so the delete below is still attempted.
                    if (_combo.Name != null)
                    {
                        Global.DebugMessage("Slicer " + _combo.Name + " deleted.", Global.DebugMessageLevel.HIGH);
                    }
                    else
                    {
                        Global.DebugMessage("Slicer with no name deleted.", Global.DebugMessageLevel.MEDIUM);
                    }
                }
                catch (Exception)
                { }
                try
                {
                    // In office 2013 without this guard code, an exception occurs where the shape doesn't exist since removed automatically
                    // when something else triggers that may cause our stale reference.
                    // If we need to call delete explicitly to remove from external applications we need more robust code to verify it is not stale.
                    
                    string shapeName = _combo.Name; // Populates cache before the delete which delays the COM exception.
                    // The one shape named in slicerNameToExemptFromDelete is kept. Every other
                    // button is deleted.
                    if (!string.IsNullOrEmpty(ApplicationController.slicerNameToExemptFromDelete) &&
                        ApplicationController.slicerNameToExemptFromDelete.Equals(shapeName))
                    {
                        if (shapeName != null)
                        {
                            Global.DebugMessage(">>>> SlicerCombo::cleanup() exempting delete of Shape named " + shapeName + ".", Global.DebugMessageLevel.HIGH);
                        }
                    }
                    else
                    {
                        _combo.Delete();
                    }
                }
                catch (COMException)
                {
                }
            }
        }

        public void resize()
        {
            Worksheet ws = _tc.getWorksheet();
            SlicerChunk chunk = this._chunk;
            int row = _tc.row + _chunk.startRow - 1 + chunk.getMemberRow(_ordinal) - 1;
            int col = _tc.column + _chunk.startColumn - 1 + chunk.getMemberColumn(_ordinal) - 1;
            Microsoft.Office.Interop.Excel.Range alignRangeTopLeft = (Microsoft.Office.Interop.Excel.Range)ws.Cells[row, col];
            Microsoft.Office.Interop.Excel.Range alignRangeBottomRight = (Microsoft.Office.Interop.Excel.Range)ws.Cells[row, col];
            Microsoft.Office.Interop.Excel.Range alignRange = ws.get_Range(alignRangeTopLeft, alignRangeBottomRight);

            // The one-point offset places the button just inside the cell's top-left corner.
            _combo.Left = (float)alignRange.Left + 1;
            _combo.Top = (float)alignRange.Top + 1;
            // Width and height are parsed from resources. A missing or non-numeric value throws
            // here.
            _combo.Width = long.Parse(_rmT.GetString("SlicerButtonWidth"));
            _combo.Height = long.Parse(_rmT.GetString("SlicerButtonHeight"));
            // bump up the row size if neccessary
            if ((alignRange.Rows.Count == 1) && ((float)alignRange.RowHeight < _combo.Height))
            {
                // carriage return fudge factor
                alignRange.RowHeight = _combo.Height + 2;
            }
        }

        /// <summary>
        /// Opens the selection dialog and returns the one-based position of the chosen member of
        /// this slicer's hierarchy among its navigable members. If the member is not found, this
        /// returns 1.
        /// </summary>
        public int getSelectedIndex()
        {
            Table v = (Table)_tc.view;
            QueryHierarchy hier = this.getSlicerQueryHierarchy();
            bool labelMethodChange = false;
            int ordinalIndex = 0;
            int[] indicesChanged = null;
            // Only the member for this slicer's own ordinal is used. The dialog's other outputs
            // are ignored.
            Member selectedMember = getSelectedMember(out labelMethodChange, out ordinalIndex, out indicesChanged)[_ordinal];

            Query q = v.getQuery();
            Member[] navigableMembers = hier.getNavigableMembersFlat(q.cube, q);
            for (int i = 0; i < navigableMembers.Length; i++) 
            {
                if (navigableMembers[i] == selectedMember)
                {
                    return i + 1;
                }
            }

            return 1;
        }

        /// <summary>
        /// Method to get the num of Heirarchies in a Slicer
        /// </summary>
        public int getSlicerNumHierarchies()
        {
            QueryChunk qc = getSlicerQueryChunk();
            return qc.numHierarchies;
        }

        /// <summary>
        /// Returns null when the controller, view, query or slicer chunk is missing.
        /// </summary>
        private QueryChunk getSlicerQueryChunk()
        {
            if (_tc == null)
            {
                return null;
            }
            Table v = (Table)_tc.view;
            if (v == null)
            {
                return null;
            }
            Query q = v.getQuery();
            if (q == null || q.slicerQueryChunk == null)
            {
                return null;
            }
            return q.slicerQueryChunk;
        }

        private QueryHierarchy getSlicerQueryHierarchy()
        {
            return getSlicerQueryHierarchy(_ordinal);
        }

        /// <summary>
        /// An index outside the chunk's hierarchies yields null rather than throwing.
        /// </summary>
        private QueryHierarchy getSlicerQueryHierarchy(int idx)
        {
            QueryChunk qc = getSlicerQueryChunk();
            if (qc == null)
                return null;
            if (idx < 0 || idx >= qc.hierarchies.Length)
            {
                return null;
            }
            return qc.hierarchies[idx];
        }

        /// <summary>
        /// Shows the modal member dialog for every slicer hierarchy and returns one selected member
        /// per hierarchy. On OK, changed positions are replaced and their indices are reported. On
        /// cancel the current members are returned unchanged with no indices.
        /// </summary>
        public Member[] getSelectedMember(out bool labelMethodChange, out int ordinalIndex, out int[] indicesChanged)
        {
            ArrayList indicesChangedAL = new ArrayList();

            labelMethodChange = false;
            Table v = (Table)_tc.view;
            Query q = v.getQuery();
            QueryChunk qc = this.getSlicerQueryChunk();
            QueryHierarchy hier = this.getSlicerQueryHierarchy();
            Member selectedMember = qc.getMember(_ordinal, 0);
            // Candidate members are fetched per hierarchy through the view's filtered slicer
            // member list, keyed by dimension type.
            Member[][] slicerMembers = new Member[qc.numHierarchies][];
            for (int i = 0; i < qc.numHierarchies; i++)
            {
                slicerMembers[i] = v.getFilteredSlicerMembers(qc.hierarchies[i].getDimTypeId(q.cube));
            }
            Member[] selectedMembers = new Member[qc.numHierarchies];
            for (int i = 0; i < qc.numHierarchies; i++)
            {
                selectedMembers[i] = qc.getMember(i, 0);
            }
            SelectSlicerMembers smdg = new SelectSlicerMembers(hier, selectedMember, null, slicerMembers, q.cube, q, v.readOnly, selectedMembers, v.sharedSlicers, _ordinal, false, (Hierarchy.DimensionDisplayMode)Enum.Parse(typeof(Hierarchy.DimensionDisplayMode), v.dimDisplayMode), false);
            smdg.ShowDialog();
            if (smdg.DialogResult == System.Windows.Forms.DialogResult.OK)
            {
                for (int i = 0; i < qc.numHierarchies; i++)
                {
                    // A null result from the dialog keeps the current member. Comparison is by
                    // reference.
                    if (smdg.tvSelectedMembers[i] != null && selectedMembers[i] != smdg.tvSelectedMembers[i])
                    {
                        selectedMembers[i] = smdg.tvSelectedMembers[i];
                        indicesChangedAL.Add(i);
                    }

                }
            }
            // ordinalIndex is taken from the dialog whether or not it was confirmed.
            ordinalIndex = smdg.ordIndex;
            indicesChanged = (int[])indicesChangedAL.ToArray(typeof(int));
            return selectedMembers;
        }
    }
}
