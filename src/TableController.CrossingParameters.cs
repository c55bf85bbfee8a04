/*
 * Turns the parameters of calculated-member functions in a table into worksheet cell references,
 * literal values or server formula strings. getCrossingParameters splits the parameters into
 * dimension/member pairs. getCrossing takes the crossing of the current cell and swaps in those
 * members, reading numeric codes on the time hierarchy as offsets through
 * resolveCrossingTimeOffsetParameter. resolveParmsCMfmValueMethod then runs each member of the
 * crossing through getTupleMemberResolution against the slicer, column and row chunks. Depending
 * on the combined verdict it returns an absolute A1 address from getCellRefFormula or a string
 * from getCDAString. The code and CX rate handlers reuse the same crossing to build a quoted
 * member code or a rate formula.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Com.Sas.Ses.OfficeIntegration.Model;
using static Com.Sas.Ses.OfficeIntegration.Model.Constants;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Com.Sas.Ses.OfficeIntegration.View;
using static Com.Sas.Ses.OfficeIntegration.View.Constants;

namespace PririTor
{
    public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
    {
        /// <summary>
        /// Builds the crossing of the given cell and replaces the member of each named dimension with the requested member code,
        /// or with the member at a time offset for the time hierarchy.  Returns null if a dimension or member can not be resolved.
        /// requestedTHMs receives the replaced tupleHMs in the order of the dimension codes.
        /// </summary>
        private TupleHM[] getCrossing(string[] dimensionCodes, string[] memberCodes,
            out TupleHM[] requestedTHMs,
            QueryChunk qc, int renderedIdx, int vm, out bool outOfBoundsTime)
        {
            // Both out values are set first so that every early return below leaves them defined.
            requestedTHMs = null;
            outOfBoundsTime = false;
            // The codes must be both null, or both present with equal lengths. For example, two
            // dimension codes with one member code return null.
            if (dimensionCodes != null && memberCodes == null || dimensionCodes == null && memberCodes != null || dimensionCodes != null && memberCodes != null && dimensionCodes.Length != memberCodes.Length)
                return null;
            //copy of table value since given to us.
            Table ltable = (Table)view;
            if (ltable == null)
                return null;
            Query lquery = ltable.getQuery();
            if (lquery == null)
                return null;
            TupleHM[] stHMs = null;
            // Coordinate order follows the axis of qc. For the row chunk, renderedIdx is the row
            // and vm the column. For any other chunk the two swap, so one call serves either axis.
            if (lquery.rowQueryChunk == qc)
                stHMs = lquery.getCrossing(new QueryCoordinate(renderedIdx, vm), CrossingQueryMode.HierarchiesAndMembers, true);
            else
                stHMs = lquery.getCrossing(new QueryCoordinate(vm, renderedIdx), CrossingQueryMode.HierarchiesAndMembers, true);
            if (stHMs == null || stHMs.Length == 0)
                return null;
            // With no pairs the crossing comes back unchanged and requestedTHMs stays null.
            if (dimensionCodes == null || dimensionCodes.Length == 0)//no parameters, take the crossing as is.
                return stHMs;
            ArrayList aTHMs = new ArrayList();
            // Each requested dimension is matched case-insensitively against the crossing's
            // dimension codes, and only the first match is used. It is replaced in place in stHMs,
            // so the returned array is the cell's crossing with the requested members substituted.
            for (int i = 0; i < dimensionCodes.Length; i++)
            {
                bool found = false;
                for (int j = 0; j < stHMs.Length; j++)
                {
                    if (0 == stHMs[j].hierarchy.dimensionDTO.code.ToUpper().CompareTo(dimensionCodes[i].ToUpper()))
                    {
                        Member member = null;
                        // On the time hierarchy a numeric code is first tried as an offset from
                        // the crossing's member. For example, "-1" moves to the previous member of
                        // the same level.
                        if (stHMs[j].hierarchy.dimensionTypeRole == DimensionTypeRoles.TimeRoleId)//time hierarchy from which to navigate
                        {
                            member = resolveCrossingTimeOffsetParameter(memberCodes[i], stHMs[j].member, out outOfBoundsTime);
                            // An offset past either end of the level abandons the whole crossing.
                            // The caller then sees outOfBoundsTime set and a null result.
                            if (outOfBoundsTime)
                                return null;
                        }
                        // If no offset applied (non-time dimension, non-numeric code, or a number
                        // that is also a time member code), the code is looked up in the cube
                        // hierarchy of the same dimension type. The member therefore need not be
                        // rendered in the table.
                        if (member == null && lquery.cube != null)
                        {
                            Hierarchy hAlt = lquery.cube.getHierarchyByDimensionType(stHMs[j].hierarchy.dimensionTypeId);
                            if (hAlt != null)
                                member = hAlt.getMember(memberCodes[i]);
                        }
                        //give up if member not resolved, all members must be valid member codes in cube
                        if (member == null)
                            return null;
                        // The new TupleHM keeps the crossing's hierarchy, so the dimension and its
                        // slot in stHMs stay the same and only the member changes.
                        stHMs[j] = new TupleHM(member, stHMs[j].hierarchy, "");
                        aTHMs.Add(stHMs[j]);
                        found = true;
                        break;
                    }
                }
                // A requested dimension that is absent from the crossing fails the whole call
                // instead of being skipped.
                if (found == false)
                    return null;
            }

            // requestedTHMs follows the order of dimensionCodes, while the returned stHMs keeps
            // crossing order. Both hold the same replaced entries.
            requestedTHMs = (TupleHM[])aTHMs.ToArray(typeof(TupleHM));
            return stHMs;
        }

        /// <summary>
        /// returns the worksheet range of the data chunk cell for the given query coordinates, or null if the table has no data chunk.
        /// </summary>
        /// <param name="qcoord"></param>
        /// <returns></returns>
        public Range getRange(QueryCoordinate qcoord)
        {
            Table ctable = (Table)view;
            // Only the first chunk of type TData is used, because the loop returns from inside its
            // body.
            foreach (Chunk chunk in ctable.chunks)
            {
                if (chunk.type == ChunkTypes.TData)
                {
                    DataChunkCoordinate dccoord = ctable.getDataChunkCoordinate(qcoord);
                    Worksheet worksheet = getWorksheet();
                    // Worksheet Cells indexes are 1-based and the table, chunk and coordinate
                    // offsets are summed, so the -1 keeps one base from counting twice. For
                    // example, table row 5, chunk startRow 2 and coordinate row 0 give sheet row
                    // 6.
                    Range range = (Range)worksheet.Cells[ctable.row + chunk.startRow + dccoord.row - 1, ctable.column + chunk.startColumn + dccoord.column - 1];
                    // Passing the same cell as both corners yields a Range covering exactly that
                    // cell.
                    return worksheet.get_Range(range, range);
                }
            }
            return null;
        }

        //function:    resolveCrossingTimeOffsetParameter()
        //input:       timeMemberParm is a numeric offset in string form.  crossingMember is the time member in context and can not be NULL
        //output:      returns the member of the same level that lies the offset away from crossingMember, or NULL.
        //             outOfBoundsTime is set when the offset leads outside of the members of that level.
        //comments:    If timeMemberParm is not a number, or is also a valid time member code, it is not treated as an offset and NULL is returned.
        private Member resolveCrossingTimeOffsetParameter(string timeMemberParm, Member crossingMember, out bool outOfBoundsTime)
        {
            // Set before any return so callers can test it even when null comes back.
            outOfBoundsTime = false;
            if (crossingMember == null)
                return null;
            Table ctable = (Table)view;
            if (ctable == null)
                return null;
            Query cquery = ctable.getQuery();
            if (cquery == null)
                return null;
            if (cquery.cube == null)
                return null;
            // Int32.Parse throws on null, non-numeric or overflowing text, and the catch turns all
            // of these into "not an offset". Signed text such as "+2" or "-1" parses.
            int iOffset;
            try
            {
                iOffset = Int32.Parse(timeMemberParm);
            }
            //if unparsable there is no interpretation as "offset"
            catch { return null; }
            Hierarchy lhierarchy = cquery.cube.getTimeHierarchy();
            if (lhierarchy == null)
                return null;
            //check if there is a member timeMemberParm member in hierarchy first... if so messages about unexpected treatment as "offset"
            if (lhierarchy.getMember(timeMemberParm) != null)
            {
                Global.DebugMessage("Parameter (" + timeMemberParm + ") to calculated member is a number, but found to also be a valid member code of Time.  Treating as a member code, not an offset.  If this is causing an issue change the code of the member to something not solely numeric, please.", Global.DebugMessageLevel.Low);
                return null;
            }
            //members of the same level on the time hierarchy
            Member[] failNextSelector = lhierarchy.getMembersOfSameLevel(crossingMember);
            //find current member in the list of successors
            int iCurrent = -1;
            // The search compares references, so crossingMember must be the same object the
            // hierarchy returns. Otherwise iCurrent stays -1 and null is returned with no bounds
            // flag.
            for (int i = 0; i < failNextSelector.Length; i++)
            {
                if (failNextSelector[i] == crossingMember)
                {
                    iCurrent = i;
                    break;
                }
            }
            if (iCurrent == -1)
                return null;
            // Example: with five members and crossingMember at index 3, offset 1 gives index 4
            // (the last member), and offset -4 gives -1, which sets outOfBoundsTime. Offset 0
            // returns crossingMember itself.
            int iOffsetIndex = iCurrent + iOffset;
            if (iOffsetIndex < 0 || iOffsetIndex > (failNextSelector.Length - 1))
            {
                outOfBoundsTime = true;
                return null;
            }
            //return the member at the same position in the list as crossingMember +- offset
            return failNextSelector[iOffsetIndex];
        }

        //splits the parameters starting at startIdx into dimension code - member code pairs
        private bool getCrossingParameters(string[] parms, int startIdx, out string[] dimensionCodes, out string[] memberCodes)
        {
            // Null or empty parms yields true with both arrays null, which getCrossing treats as
            // "no pairs" and uses the crossing as is.
            dimensionCodes = null;
            memberCodes = null;
            if (parms == null || parms.Length == 0)
                return true;
            // An odd number of entries after startIdx cannot form pairs and fails. For example,
            // ["X","Region","North","Time","-1"] with startIdx 1 gives the pairs (Region,North)
            // and (Time,-1). When startIdx equals the length, the arrays are empty but not null.
            if ((parms.Length - startIdx) % 2 != 0)
                return false;
            int pairCount = (parms.Length - startIdx) / 2;
            dimensionCodes = new string[pairCount];
            memberCodes = new string[pairCount];
            for (int i = 0; i < pairCount; i++)
            {
                dimensionCodes[i] = parms[startIdx + i * 2];
                memberCodes[i] = parms[startIdx + i * 2 + 1];
            }
            return true;
        }

        /// <summary>
        /// Wraps a code in the double-quote constant so it can be placed as a string literal inside
        /// a formula. Null passes through as null.
        /// </summary>
        private string quotify(string orig)
        {
            if (orig == null)
                return null;
            return Constants.Character_DoubleQuote + orig + Constants.Character_DoubleQuote;
        }

        /// <summary>
        ///     if different frequencies are asked to be converted terminate processing if the frequencies are still present in the table
        ///     because all frequencies excepting one must be removed.   Similarly for fixedExchangeRatesuse only one currency can be in the table
        /// </summary>
        private bool multipleFrequencyOrCurrencyMembersFound(Table table, QueryHierarchy[] QHs)
        {
            // A missing query or hierarchy array counts as found, so the calling check fails
            // instead of passing.
            Query lquery = table.getQuery();
            if (lquery == null)
                return true;
            if (QHs == null)
                return true;
            // Only frequency- and currency-role hierarchies are examined. The method returns true
            // as soon as one of them holds two different member Ids among its navigable members.
            // For example, Ids [7,7] pass and [7,9] fail.
            foreach (QueryHierarchy qhTest in QHs)
            {
                Hierarchy hTest = qhTest.getMetaDataHierarchy(table.getQuery().cube, table.getQuery());
                if (hTest.dimensionTypeRole == DimensionTypeRoles.FrequencyRoleId ||
                    hTest.dimensionTypeRole == DimensionTypeRoles.CurrencyRoleId)
                {
                    Member[] members = qhTest.getNavigableMembersFlat(lquery.cube, lquery);
                    if (members != null && members.Length > 1)
                    {
                        int id = members[0].Id;
                        for (int i = 1; i < members.Length; i++)
                        {
                            if (members[i].Id != id)
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The check passes only when neither the column chunk nor the row chunk has more than one
        /// distinct frequency or currency member. Only these two chunks are examined.
        /// </summary>
        public bool checkForFrequencyOrCurrency()
        {
            bool checkPassed = false;
            Table table = (Table)this.view;
            if (!multipleFrequencyOrCurrencyMembersFound(table, table.getQuery().columnQueryChunk.hierarchies) && !multipleFrequencyOrCurrencyMembersFound(table, table.getQuery().rowQueryChunk.hierarchies))
            {
                checkPassed = true;
            }
            return checkPassed;
        }

        /// <summary>
        /// Decides how the member coded by parms[0] on hierarchy hidx of qc can be reached. CellRef
        /// means it is in the local block at a position that passes the filter, with idxFound set
        /// to that position. CDAGet means a server member that must be fetched. NaN means a
        /// non-server member that cannot be placed. Unknown means it cannot be resolved.
        /// </summary>
        private ReferredMemberResolution getTupleMemberResolution(string[] parms, 
            QueryChunk qc, int hidx, int midx, 
            bool[] frowsA, bool[] fcolsA, 
            bool ignoreRowFilter, bool ignoreColumnFilter,
            out int idxFound, int preferredBlock)
        {
            // idxFound stays -1 unless a rendered position is chosen, or unless a filter hierarchy
            // hands back midx.
            idxFound = -1;
            ReferredMemberResolution resolved = ReferredMemberResolution.Unknown;
            if (parms == null || parms.Length == 0 || parms[0] == null)
                return ReferredMemberResolution.Unknown;
            ArrayList members_ids = new ArrayList();
            Hierarchy actionHierarchy = null;
            int actionRange = 1;
            int actionStart = -1, actionEnd = -1;
            Table ctable = null;
            Query lquery = null;
            ctable = (Table)view;
            if (ctable == null)//copy of table value since given to us.
                return ReferredMemberResolution.Unknown;
            lquery = ctable.getQuery();
            if (lquery == null)
                return ReferredMemberResolution.Unknown;
            if (qc == null)
                return ReferredMemberResolution.Unknown;
            // With midx -1 no local block is gathered, so members_ids stays empty and any member
            // found below is judged absent, giving CDAGet or NaN.
            if (midx != -1)
            {
                // The local members come as blocks. actionRange counts the blocks, while the Ids
                // of all blocks are pooled into one list.
                Member[][] memberV = qc.getLocalMembers(hidx, midx);
                if (memberV == null)
                    return ReferredMemberResolution.Unknown;
                actionRange = memberV.Length;
                for (int i = 0; i < actionRange; i++)
                {
                    for (int j = 0; j < memberV[i].Length; j++)
                    {
                        members_ids.Add(memberV[i][j].Id);
                    }
                }
                if (members_ids == null || members_ids.Count <= 0)
                    return ReferredMemberResolution.Unknown;
                // Inclusive bounds of the member positions that both searches below scan.
                actionStart = qc.getLocalMembersStartMemberIndex(hidx, midx);
                actionEnd = qc.getLocalMembersEndMemberIndex(hidx, midx);
            }
            actionHierarchy = qc.hierarchies[hidx].getMetaDataHierarchy(lquery.cube, lquery);
            if (actionHierarchy == null)
                return ReferredMemberResolution.Unknown;
            //query mode uses different data structures ... hinge on type
            if (actionHierarchy.isFilter())//true for role scenario, renderType filter and renderType metric...
            {
                idxFound = midx;
                return ReferredMemberResolution.CellRef;
            }
            Member member = actionHierarchy.getMember(parms[0]);//assignable or NULL.
            if (member == null)
                return ReferredMemberResolution.Unknown;
            // A member missing from the local block cannot be a cell of it, so server members go
            // to CDAGet and all others to NaN.
            if (!members_ids.Contains(member.Id))//if not there...
            {
                if (member.isServer())
                    resolved = ReferredMemberResolution.CDAGet;
                else
                    resolved = ReferredMemberResolution.NaN;
            }
            if (resolved == ReferredMemberResolution.Unknown)
            {//if in crossings then we look for coordinates in the current "local block"... so tuple must have a different overload that deals only with dataDimStorages.
                // With several blocks and a valid preferredBlock, positions of that block are
                // searched first. For example, with actionRange 3 and preferredBlock 1, only
                // positions whose block is 1 are considered.
                if (actionRange > 1 && preferredBlock >= 0 && preferredBlock < actionRange)
                {
                    // Once the target has been passed, the first non-matching position ends the
                    // search. Only the first contiguous run of the member is scanned for a
                    // position that passes the filter.
                    bool passedTarget = false;
                    for (int y = actionStart; y <= actionEnd; y++)
                    {
                        int block;
                        Member yMember = qc.getMember(hidx, y, out block);
                        if (block != preferredBlock)
                        {
                            if (passedTarget)
                                break;
                            continue;
                        }
                        if (yMember.Id != member.Id)
                        {
                            if (passedTarget)
                                break;
                            continue;
                        }
                        passedTarget = true;
                        // The filter array follows qc's axis: frowsA for the row chunk, fcolsA for
                        // any other. The matching ignore flag accepts every position.
                        bool[] newFiltersApplying = lquery.rowQueryChunk == qc ? frowsA : fcolsA;
                        if ((lquery.rowQueryChunk == qc ? ignoreRowFilter : ignoreColumnFilter) ||
                            newFiltersApplying[y])
                        {
                            idxFound = y;
                            break;
                        }
                    }
                }
                // Fallback when the preferred block gave nothing. It scans the whole range,
                // comparing the member at hidx of each position's tuple, regardless of block.
                if (idxFound == -1)
                {
                    bool passedTarget = false;
                    for (int ii = actionStart; ii <= actionEnd; ii++)
                    {
                        if (qc.getMembers(ii)[hidx].Id != member.Id )
                        {
                            if (passedTarget)
                                break;
                            continue;
                        }
                        passedTarget = true;
                        bool[] newFiltersApplying = lquery.rowQueryChunk == qc ? frowsA : fcolsA;
                        if ((lquery.rowQueryChunk == qc ? ignoreRowFilter : ignoreColumnFilter) ||
                            newFiltersApplying[ii])
                        {
                            idxFound = ii;
                            break;
                        }
                    }
                }
                // The chosen position is rechecked against the filter. A position that is missing
                // or filtered out is treated like an absent member: CDAGet for server members, NaN
                // otherwise.
                bool thisisfine = true;
                if (idxFound != -1)
                {
                    bool[] newFiltersApplying = lquery.rowQueryChunk == qc ? frowsA : fcolsA;
                    thisisfine = (lquery.rowQueryChunk == qc ? ignoreRowFilter : ignoreColumnFilter) || newFiltersApplying[idxFound];
                }
                else
                    thisisfine = false;
                //if result is not found in loop or it is otherwise appropriate
                if (!thisisfine)
                {
                    if (member.isServer())//if not server then server can't satisfy its function type valid for
                        resolved = ReferredMemberResolution.CDAGet;
                    else
                        resolved = ReferredMemberResolution.NaN;
                }
            }
            // A member still Unknown here passed every check and is reachable as a cell reference.
            if (resolved == ReferredMemberResolution.Unknown)
                resolved = ReferredMemberResolution.CellRef;
            if (resolved == ReferredMemberResolution.Unknown)
                return ReferredMemberResolution.Unknown;
            return resolved;
        }

        /// <summary>
        /// parms[0] is a member code on hierarchy hidx of qc, and any following entries are
        /// dimension/member pairs that override the current cell's crossing. The result is a cell
        /// address, a literal value, a server formula string, "0" for a time offset outside its
        /// level, or null.
        /// </summary>
        private string resolveParmsCMfmValueMethod(string[] parms, QueryChunk qc, int hidx, int midx, bool[] frowsA, bool[] fcolsA, bool ignoreRowFilter, bool ignoreColumnFilter, int renderedIdx, int vm, int fvm, int[] preferredBlocks)
        {
            if (parms == null || parms.Length < 1)
                return null;
            if (parms[0] == null || parms[0].Length <= 0)
                return null;
            //a member is what we are simulating only
            if (parms.Length == 1)
            {
                // A bare member is resolved with the preferred block of its own hierarchy only.
                return resolveParmsCMMemberMethod(parms, qc, hidx, midx, frowsA, fcolsA, ignoreRowFilter, ignoreColumnFilter, renderedIdx, vm, fvm, preferredBlocks[hidx]);
            }
            Table ctable = (Table)view;
            if (ctable == null)
                return null;
            Query lquery = ctable.getQuery();
            if (lquery == null)
                return null;
            string[] dimensionCodes = null, memberCodes = null;
            if (!getCrossingParameters(parms, 1, out dimensionCodes, out memberCodes))
                return null;
            // The function's own hierarchy is appended as the last pair so that getCrossing
            // substitutes it together with the overrides. For example, parms
            // ["B","Region","North"] on a hierarchy of dimension SCN give dimensions [Region, SCN]
            // and members [North, B].
            ArrayList alldimensions = new ArrayList(dimensionCodes);
            ArrayList allmembers = new ArrayList(memberCodes);
            Hierarchy hierarchyI = qc.hierarchies[hidx].getMetaDataHierarchy(lquery.cube, lquery);
            if (hierarchyI == null)
                return null;
            alldimensions.Add(hierarchyI.dimensionDTO.code);
            allmembers.Add(parms[0]);
            TupleHM[] crossingTHMs;
            bool outOfBoundsTime;
            TupleHM[] crossingAgainstTHMs = getCrossing((string[])alldimensions.ToArray(typeof(string)), (string[])allmembers.ToArray(typeof(string)), out crossingTHMs, qc, renderedIdx, vm, out outOfBoundsTime);
            // A time offset outside the level gives the literal "0" instead of a reference.
            if (outOfBoundsTime)
                return "0";
            if (crossingTHMs == null || crossingTHMs.Length == 0)
                return null;
            // Starts as CellRef. Each check below can only move it to CDAGet, or to Unknown or
            // NaN, which ends the checks.
            ReferredMemberResolution resolution = ReferredMemberResolution.CellRef;
            //we are allowed to use cell reference followed by get if not appropriate for cdaget
            
            //attempt to resolve the crossing
            for (int i = 0; i < crossingTHMs.Length; i++)//that is a tupleHM
            {
                // A requested hierarchy that no query chunk contains is not laid out in the table.
                // When its member equals the entry of that dimension type in the full crossing,
                // the value is fetched with CDAGet.
                if (lquery.getQueryChunkContainingHierarchy(crossingTHMs[i].hierarchy.dimensionTypeId) == null)
                {
                    //can't work if the member of the crossing is different.
                    for (int j = 0; j < crossingAgainstTHMs.Length; j++)
                    {
                        if (crossingTHMs[i].hierarchy.dimensionTypeId == crossingAgainstTHMs[j].hierarchy.dimensionTypeId)
                        {
                            if (crossingTHMs[i].member.Id != crossingAgainstTHMs[j].member.Id)
                            {
                                break;
                            }
                            resolution = ReferredMemberResolution.CDAGet;
                            break;
                        }
                    }
                    if (resolution == ReferredMemberResolution.CDAGet)
                        break;
                }
            }
            // Requested members on slicer hierarchies are checked at position 0 of the slicer's
            // first block. The found index is discarded, Unknown or NaN stops the loop, and CDAGet
            // downgrades the result.
            for (int i = 0; i < crossingTHMs.Length; i++)//that is a tupleHM
            {
                int idxFound = -1;
                QueryChunk qc2 = lquery.getQueryChunkContainingHierarchy(crossingTHMs[i].hierarchy.dimensionTypeId, out idxFound);
                if (qc2 != null && qc2.slicer && idxFound != -1)
                {
                    int empty = 0;
                    ReferredMemberResolution resolution2 = this.getTupleMemberResolution(new string[] { crossingTHMs[i].member.Code }, qc2, idxFound, 0, frowsA, fcolsA, ignoreRowFilter, ignoreColumnFilter, out empty, 0);
                    if (resolution2 == ReferredMemberResolution.Unknown || resolution2 == ReferredMemberResolution.NaN)
                    {
                        resolution = resolution2;
                        break;
                    }
                    else if (resolution2 == ReferredMemberResolution.CDAGet)
                        resolution = resolution2;
                }

            }
            // The caller's preferredBlocks belong to qc's axis. The other axis gets its blocks
            // from getPreferredBlocks for vm.
            int[] columnPreferredBlocks = qc == lquery.columnQueryChunk ? preferredBlocks : getPreferredBlocks(lquery.columnQueryChunk, vm);
            int[] rowPreferredBlocks = qc == lquery.rowQueryChunk ? preferredBlocks : getPreferredBlocks(lquery.rowQueryChunk, vm);
            // rendered_idx starts as the column position and vidx as the row position: midx on
            // qc's own axis, vm on the other. Each matched hierarchy overwrites them through out,
            // so the last match on an axis sets the final index. A CDAGet there leaves -1, which
            // later calls receive as midx.
            int rendered_idx = qc == lquery.columnQueryChunk ? midx: vm;
            int vidx = qc == lquery.rowQueryChunk ? midx: vm;
            if (resolution == ReferredMemberResolution.CDAGet || resolution == ReferredMemberResolution.CellRef)
            {
                //column criteria
                QueryChunk qc2 = lquery.columnQueryChunk;
                // Column hierarchies with no member in the crossing keep the CellRef default and
                // do not change the result.
                for (int i = 0; i < qc2.hierarchies.Length; i++)
                {
                    int hid = qc2.hierarchies[i].getDimTypeId(lquery);
                    ReferredMemberResolution resolution2 = ReferredMemberResolution.CellRef;
                    for (int j = 0; j < crossingAgainstTHMs.Length; j++)
                    {
                        if (crossingAgainstTHMs[j].hierarchy.dimensionTypeId == hid)
                        {
                            resolution2 = this.getTupleMemberResolution(new string[] { crossingAgainstTHMs[j].member.Code }, qc2, i, rendered_idx, frowsA, fcolsA, ignoreRowFilter, ignoreColumnFilter, out rendered_idx, columnPreferredBlocks[i]);
                            break;
                        }
                    }
                    if (resolution2 == ReferredMemberResolution.Unknown || resolution2 == ReferredMemberResolution.NaN)
                    {
                        resolution = resolution2;
                        break;
                    }
                    else if (resolution2 == ReferredMemberResolution.CDAGet)
                        resolution = resolution2;
                }
            }
            if (resolution == ReferredMemberResolution.CDAGet || resolution == ReferredMemberResolution.CellRef)
            {
                //row criteria
                QueryChunk qc2 = lquery.rowQueryChunk;
                // Same as the column pass, but for the row chunk, carrying the row index in vidx.
                for (int i = 0; i < qc2.hierarchies.Length; i++)
                {
                    int hid = qc2.hierarchies[i].getDimTypeId(lquery);
                    ReferredMemberResolution resolution2 = ReferredMemberResolution.CellRef;
                    for (int j = 0; j < crossingAgainstTHMs.Length; j++)
                    {
                        if (crossingAgainstTHMs[j].hierarchy.dimensionTypeId == hid)
                        {
                            resolution2 = this.getTupleMemberResolution(new string[] { crossingAgainstTHMs[j].member.Code }, qc2, i, vidx, frowsA, fcolsA, ignoreRowFilter, ignoreColumnFilter, out vidx, rowPreferredBlocks[i]);
                            break;
                        }
                    }
                    if (resolution2 == ReferredMemberResolution.Unknown || resolution2 == ReferredMemberResolution.NaN)
                    {
                        resolution = resolution2;
                        break;
                    }
                    else if (resolution2 == ReferredMemberResolution.CDAGet)
                        resolution = resolution2;
                }
            }
            // For CDAGet, the server formula is built from the full substituted crossing.
            if (resolution == ReferredMemberResolution.CDAGet)
                return ctable.getCDAString(crossingAgainstTHMs, ApplyTableStylesSetting.ExistingTableOnly, true, false);
            else if (resolution == ReferredMemberResolution.CellRef)
            {
                //if scenario is dropped, position will be wrong, otherwise this will always be the required row and column from the main loop
                //scenario may be an example of wrong use of CM in a table.
                int coli = 0, vidxFiltered;
                // Counting the positions before the index that pass the filter turns a rendered
                // index into a filtered data-chunk index. For example, fcolsA
                // [true,false,true,true] with rendered_idx 3 gives coli 2. With ignoreColumnFilter
                // set it gives 3.
                for (int i2 = 0; i2 < rendered_idx; i2++)
                {
                    if (ignoreColumnFilter || fcolsA[i2])
                        coli++;
                }
                int rowi = 0, rendered_idxFiltered;
                for (int i = 0; i < vidx; i++)
                {
                    if (ignoreRowFilter || frowsA[i])
                        rowi++;
                }
                // The filtered row count becomes the coordinate's row, and the filtered column
                // count its column.
                rendered_idxFiltered = rowi;
                vidxFiltered = coli;
                return getCellRefFormula(new DataChunkCoordinate(rendered_idxFiltered, vidxFiltered));
            }
            return null;
        }
        private string getCellRefFormula(DataChunkCoordinate dccoord)
        {
            // An invalid coordinate yields null.
            if (!dccoord.isValid())
                return null;
            Table ctable = this.view as Table;
            if (ctable != null)
            {
                QueryCoordinate qcoord = ctable.getQueryCoordinate(dccoord);
                // For a read-protected cell, the display value is returned as an invariant-culture
                // number instead of an address. If that value is NaN, the code falls through to
                // the address.
                if (ctable.isReadProtectedCell(qcoord, null, false, 0))
                {
                    Query query = ctable.getQuery();
                    if (query != null)
                    {
                        double result_value = ctable.getQueryResultValue(qcoord);
                        double value_for_display = ctable.getValueForDisplay(result_value, query.getCrossingBalanceType(qcoord), query.isStatisticalBalance(qcoord));
                        if (!double.IsNaN(value_for_display))
                            return value_for_display.getInvariantString();
                    }
                }
            }
            int rendered_idx = dccoord.row;//hidx first instead of required order hidx last!
            int v = dccoord.column;//second dimension column
            string address;
            Table.ptResolveParmsGetAddress.start();
            // Without the _erhDataChunkRenderCalculatedMembers renderer, the address is computed
            // from the sheet. For example, table row 5 and column 2, chunk start (3,2) and
            // coordinate (0,1) give 5+3+0-1=7 and 2+2+1-1=4, so "$D$7". get_Address(true, true,
            // xlA1) makes both parts absolute.
            if(ctable != null && _erhDataChunkRenderCalculatedMembers == null)
            {
                DataChunk dc = ctable.getDataChunk();
                if (dc == null)
                    return null;
                Worksheet worksheet = getWorksheet();
                Range range = (Range)worksheet.Cells[ctable.row + dc.startRow + rendered_idx - 1, ctable.column + dc.startColumn + v - 1];
                address = worksheet.get_Range(range, range).get_Address(true, true, XlReferenceStyle.xlA1);
            }
            else
                address = _erhDataChunkRenderCalculatedMembers.getAddress(rendered_idx + 1, v + 1, true, true, XlReferenceStyle.xlA1);
            Table.ptResolveParmsGetAddress.end();
            return address;
        }
        //the code of a member is a three dimensional address but
        //fmcode will succeed only for rendered members as well and only if truly coded
        //as a member
        private string resolveParmsCMfmCodeMethod(string[] parms, QueryChunk qc, int renderedIdx, int vm)
        {
            if (parms == null || parms.Length < 1)
                return null;
            if (parms[0] == null || parms[0].Length <= 0)
                return null;
            //don't forget to get the first pair
            string[] dimensionCodes = null, memberCodes = null;
            if (!getCrossingParameters(parms, 1, out dimensionCodes, out memberCodes))
                return null;
            bool outOfBoundsTime;
            TupleHM[] crossingsTHM = getCrossing(dimensionCodes, memberCodes, qc, renderedIdx, vm, out outOfBoundsTime);
            if (outOfBoundsTime)
                return "";
            if (crossingsTHM == null || crossingsTHM.Length == 0)
                return null;
            for (int i = 0; i < crossingsTHM.Length; i++)
            {
                //found them all, or no more remain, try crossing the one we need as we go.
                if (crossingsTHM[i].hierarchy.dimensionDTO.code.ToUpper().CompareTo(parms[0].ToUpper())==0)
                    return quotify(crossingsTHM[i].member.Code);
            }
            return null;
        }


        //handler for the CX rate function call
        private string resolveParmsCMfmCXRateMethod(string[] parms, QueryChunk qc, int renderedIdx, int vm)
        {
            // parms[0..2] are the three rate arguments, all required and non-empty. Override pairs
            // start at index 3.
            if (parms == null || parms.Length < 3)
                return null;
            if (parms[0] == null || parms[1] == null || parms[2] == null || parms[0].Length <= 0 || parms[1].Length <=0 || parms[2].Length <= 0)
                return null;

            Table ctable = (Table)view;
            if (ctable == null)//copy of table value since given to us.
                return null;
            Query lquery = ctable.getQuery();
            if (lquery == null)
                return null;
            if (lquery.cube == null)
                return null;
            string[] dimensionCodes = null, memberCodes = null;
            if (!getCrossingParameters(parms, 3, out dimensionCodes, out memberCodes))
                return null;
            bool outOfBoundsTime;
            TupleHM[] crossingsTHM = getCrossing(dimensionCodes, memberCodes, qc, renderedIdx, vm, out outOfBoundsTime);
            if (outOfBoundsTime)
                return "0";
            if (crossingsTHM == null || crossingsTHM.Length == 0)
                return null;
            //okay tuples are available
            string argumentSeparatorInvariant = getBookController().getArgumentSeparatorInvariant();
            string cube_code = lquery.cube.Code;
            string suppliedMembers = "";
            bool foundRequiredCrossingHIdxSupplied = false;
            string from = null, to = null;
            foreach (TupleHM tupleHM in crossingsTHM)
            {
                // Frequency-role members are skipped. The time member becomes "from", the
                // non-financial member becomes "to", and members of other server hierarchies are
                // appended as dimension/member tuples.
                if (tupleHM.hierarchy.dimensionTypeRole != DimensionTypeRoles.FrequencyRoleId)
                {
                    if (!tupleHM.hierarchy.isServer())
                    {
                        if (foundRequiredCrossingHIdxSupplied)
                            return null;//2 cdata hierarchies
                    }
                    else
                    {
                        if (tupleHM.member == null)
                        {
                            if (foundRequiredCrossingHIdxSupplied)
                                return null;//wrong as in unready
                        }
                        else
                        {
                            Member amember = tupleHM.member;
                            if (tupleHM.hierarchy.dimensionTypeRole == DimensionTypeRoles.TimeRoleId)
                            {
                                // A client-calculated time or non-financial member cannot be sent
                                // to the server, so the query's read default member of that
                                // dimension is used instead.
                                if (amember.isClientCalculatedMember())
                                    amember = lquery.getReadDefaultMember(tupleHM.hierarchy.dimensionTypeId);
                                from = argumentSeparatorInvariant + quotify(amember.Code);
                            }
                            else if (tupleHM.hierarchy.dimensionTypeRole == DimensionTypeRoles.NonFinancialRoleId)
                            {
                                if (amember.isClientCalculatedMember())
                                    amember = lquery.getReadDefaultMember(tupleHM.hierarchy.dimensionTypeId);
                                to = argumentSeparatorInvariant + quotify(amember.Code);
                            }
                            else
                            {
                                if (amember.isServer())
                                    suppliedMembers = "" + suppliedMembers + argumentSeparatorInvariant + Com.Sas.Ses.OfficeIntegration.Model.Constants.Character_Space + string.Format(Com.Sas.Ses.OfficeIntegration.View.Constants.CDA_DMTuple, amember.dimensionDTO.code, amember.Code, argumentSeparatorInvariant);
                            }
                        }
                    }
                }
            }
            // Both a time member and a non-financial member are required to form a rate call.
            if (from == null || to == null)
                return null;
            // Argument order is the rate-type constant, then parms[0], parms[1] and parms[2]
            // quoted, followed below by "to", "from" and the supplied tuples.
            string thePart = argumentSeparatorInvariant + quotify(Com.Sas.Ses.OfficeIntegration.View.Constants.CDARateCXRateRATE_TYPE) + argumentSeparatorInvariant + quotify(parms[0]) + argumentSeparatorInvariant + quotify(parms[1]) + argumentSeparatorInvariant + quotify(parms[2]);//cdaRateCALLexC_RATE_TYPE$, cdaRateCALLexRATEN$, cdaRateFROMN$, cdaRateTON$

            // CDACXRate_Method_Signature receives the cube code and the assembled argument string
            // as its two format arguments.
            string cda = string.Format(Com.Sas.Ses.OfficeIntegration.View.Constants.CDACXRate_Method_Signature, cube_code, thePart + to + from + suppliedMembers);
            return cda;
        }
    }
}
