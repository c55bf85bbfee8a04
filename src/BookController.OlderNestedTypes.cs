/*
 * Sets two static defaults, writes four add-in bitmaps to the temp folder as PNG files, and
 * defines helper types nested in BookController. CDALocation collects worksheet points, tracks
 * their bounding box, and turns them back into rectangular sheet ranges. FormulaCellRange counts
 * how often its range is replaced. BatchTableRecord is built once per table and then checked
 * against successive view coordinates; it stays batchable only while the crossings show a single
 * member of the provider's target dimension and hierarchy.
 */
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using SAS.FM.Images;
using SAS.Shared.AddinFactory;
using SAS.Shared.MSOffice;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Threading;

namespace PririTor
{
    public partial class BookController : Controller, ViewEventInterface, LocaleInterface, CalculatedMemberInterface, RefreshActiveInterface, ScreenInterface
    {        
        /// <summary>
        /// Runs once, before the type is first used, so every controller sees these flag values
        /// unless other code changes them.
        /// </summary>
        static BookController() {
            _cacheMetadataEnabled = false;
            _selectiveFormulaCellRangeUpdating = true;
        }

        private void initializeImages() {
            _workbookImages.Add(Images.IMAGEID.GRID, Images.GetBitmap(Images.IMAGEID.GRID));
            _workbookImages.Add(Images.IMAGEID.FILTER, Images.GetBitmap(Images.IMAGEID.FILTER));
            _workbookImages.Add(Images.IMAGEID.PROMPT, Images.GetBitmap(Images.IMAGEID.PROMPT));
            _workbookImages.Add(Images.IMAGEID.SLICER, Images.GetBitmap(Images.IMAGEID.SLICER));
            // Each file path is the temp path followed by the image name, with no separator added.
            // An existing file is left as it is, so a file already on disk is not rewritten.
            foreach (Images.IMAGEID key in _workbookImages.Keys) {
                string fileName = String.Format("{0}{1}", Path.GetTempPath(), Images.GetImageName(key));
                if (!File.Exists(fileName)) {
                    _workbookImages[key].Save(fileName, ImageFormat.Png);
                }
            }
        }

        private static bool isServerTuple(TupleHM tuple) {
            // Decides by the tuple's member alone; a null member would throw here.
            return tuple.member.isServer();
        }

        public partial class FormulaCellRange {
            public Microsoft.Office.Interop.Excel.Range formulaCells {
                get { return _formulaCells; }
                // The version goes up on every assignment, even when the same range is assigned
                // again, so a caller that saved a version number can tell that a set happened.
                set { _formulaCells = value; _version++; }
            }
            public int version {
                get { return _version; }
            }
            public FormulaCellRange() {
                // The worksheet name starts empty rather than null.
                this.wsName = "";
            }
        }

        private partial class CDALocation {
            public string worksheetName {
                get { return _worksheetName; }
            }
            public CDACacheType cacheType {
                get { return _cacheType; }
            }
            public List<CommonUtils.RenderPoint> locations {
                get { return _locations; }
            }
            public CDALocation(string worksheetName, CDACacheType cacheType) {
                _worksheetName = worksheetName;
                _cacheType = cacheType;
                // Locations always start as an empty list, so resolveLocations works straight
                // after construction.
                reset();
            }
            private void reset() {
                _locations = new List<CommonUtils.RenderPoint>();
                // The bounds start inverted (min at int.MaxValue, max at int.MinValue), so the
                // first point added sets all four edges.
                _bounds = new CommonUtils.RenderChunk(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
            }
            public void addLocations(List<CommonUtils.RenderPoint> points) {
                // Null or empty input keeps the current points. Any other input replaces them
                // rather than adding to them.
                if (points == null || points.Count <= 0) return;
                reset();
                foreach (CommonUtils.RenderPoint rp in points) {
                    _locations.Add(rp);
                    if (rp.row < _bounds.row) _bounds.row = rp.row;
                    if (rp.column < _bounds.column) _bounds.column = rp.column;
                    if (rp.row > _bounds.erow) _bounds.erow = rp.row;
                    if (rp.column > _bounds.ecolumn) _bounds.ecolumn = rp.column;
                }
            }
            public List<CommonUtils.RenderChunk> resolveLocations() {
                List<CommonUtils.RenderChunk> returnChunks = new List<CommonUtils.RenderChunk>();
                if (_locations == null || _locations.Count <= 0) return returnChunks;
                int row = _bounds.row;
                int column = _bounds.column;
                // The grid covers the bounding box. For example, points at rows 5 and 7 and
                // columns 2 and 3 give a grid of 3 rows by 2 columns, with its origin at (5,2).
                int rowCount = _bounds.erow - row + 1;
                int columnCount = _bounds.ecolumn - column + 1;
                bool[,] cachedArray = new bool[rowCount, columnCount];
                foreach (CommonUtils.RenderPoint rp in _locations) {
                    // Each point is stored relative to the box origin; a duplicate point just
                    // marks the same cell again.
                    cachedArray[rp.row-row, rp.column-column] = true;
                }
                bool vecCount;
                int vecLen;
                // The result is keyed by cell value. Only the entry for true is read, and the two
                // out values are not used.
                Dictionary<bool, List<CommonUtils.RenderChunkValue<bool>>> chunks = 
                    CommonUtils.chunk2DArrayByValue<bool>(cachedArray, true, false, out vecCount, out vecLen);
                List<CommonUtils.RenderChunkValue<bool>> chunkList;
                if (!chunks.TryGetValue(true, out chunkList)) return returnChunks;
                foreach (CommonUtils.RenderChunkValue<bool> chunk in chunkList) {
                    // Chunk corners are shifted back to sheet coordinates. With origin (5,2), a
                    // chunk from (0,0) to (0,1) becomes rows 5 to 5 and columns 2 to 3.
                    CommonUtils.RenderChunk actualSheetChunk = new CommonUtils.RenderChunk(chunk.row+row, chunk.column+column, chunk.erow+row, chunk.ecolumn+column);
                    returnChunks.Add(actualSheetChunk);
                }
                return returnChunks;
            }
        }

        public abstract class ExcelSettings {
            protected ExcelSettings() { 
            }            
        }
        public partial class RequestedExcelSettings : ExcelSettings {
            public RequestedExcelSettings()
                : base() {
                // A new request starts with the no-change flag.
                this.excelSettingsChangeFlag = Constants.ExcelSettingsChange_None;
            }
        }
        public class OriginalExcelSettings : ExcelSettings {                        
            public OriginalExcelSettings()
                : base() {
            }            
        }

        private partial class SynchBundle {
            public SynchBundle(SupplementalDataModelEnvironment modelEnvironment, SupplementalDataUserEnvironment userEnvironment, bool isFMProvider) {
                this.scheduleIDs = new List<int>();
                this.modelEnvironment = modelEnvironment;
                this.userEnvironment = userEnvironment;
                this.isFMProvider = isFMProvider;
            }
        }

        public partial class BatchTableRecord {
            public BatchTableRecord(Table t, bool topDown, ViewCoordinate vcoord) {
                _t = t;
                // Zero IDs mean no target member has been recorded yet; the first call to
                // checkForBatch fills them in.
                _okForBatch = true;
                _hierarchyId = 0;
                _dimId = 0;
                _firstMemid = 0;
                _topDown = topDown;
            }
            public bool okForBatch() {
                return _okForBatch;
            }
            public Table getTable() {
                return _t;
            }
            public void checkForBatch(ViewCoordinate vcoord) {
                // Once a table is ruled out it stays ruled out; later calls return at once.
                if (!_okForBatch) return;
                if (! _topDown) {
                    // too hard to batch for other axes at this time. So, don't.
                    return;
                }
                bool providerFoundFlag = false;
                // The loop ends as soon as the target member is recorded or a conflicting member
                // is found, so at most one tuple per call decides anything.
                TupleHM[] crossing = _t.getQueriedCrossing(vcoord, false);
                for (int i=0; i<crossing.Length && !providerFoundFlag; i++) {
                    TupleHM hm = crossing[i];
                    // A null tuple or member ends the check and leaves okForBatch unchanged.
                    if (hm == null || hm.member == null) return;
                    if (_firstMemid == 0) {
                        // The target dimension and hierarchy come from the book's server provider.
                        // The first crossing tuple that matches both supplies the member later
                        // calls are compared with.
                        int targetDimension = this._t.book.serverProvider.getTPI().getTargetDimension();
                        int targetHierarchy = this._t.book.serverProvider.getTPI().getTargetHierarchy(targetDimension);
                        if (targetDimension == hm.hierarchy.dimensionDTO.ID && targetHierarchy == hm.hierarchy.Id) {
                            _firstMemid = hm.member.Id;
                            _hierarchyId = targetHierarchy;
                            _dimId = targetDimension;
                            providerFoundFlag = true;
                        }                                                    
                    } else if (hm.hierarchy.dimensionDTO.ID == this._dimId && hm.hierarchy.Id == this._hierarchyId && hm.member.Id != this._firstMemid) {                            
                        this._okForBatch = false;
                        providerFoundFlag = true;
                    }
                }
            }
        }
    }
}
