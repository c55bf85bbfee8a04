/*
 * Turns calculated-member function calls in a table (rate, cross-rate, member property and member
 * reference) into formula text for the cell being rendered. It reads the tuples that cross at that
 * cell, picks out the dimension roles it needs, and joins quoted codes with the book's invariant
 * argument separator. It also maps Excel integer error values, finds the worksheet cell that holds
 * a calculated value's formula (visible chunk first, then the hidden area), and turns
 * cell-reference text into ranges. On init it registers this controller and the book controller as
 * the table's callbacks. Slicer selections are passed on to the table as member changes.
 */
namespace PririTor
{
    using System;
    using System.Collections;

    using Excel = Microsoft.Office.Interop.Excel;
    using ModelConstants = Com.Sas.Ses.OfficeIntegration.Model.Constants;
    using ViewConstants = Com.Sas.Ses.OfficeIntegration.View.Constants;

    using Com.Sas.Ses.OfficeIntegration.Dialogs;
    using Com.Sas.Ses.OfficeIntegration.Model;
    using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
    using Com.Sas.Ses.OfficeIntegration.View;

    /// <summary>
    /// Controller for table objects.
    /// </summary>
    public partial class TableController : ViewController, ITableController, CalculatedValueInterface, CalculatedMemberHelperInterface, CalculatedMemberRenderInterface, CalculatedMemberEvaluatorInterface, SpreadingHelperInterface, SpreadSelectorHelperInterface, ChunkValueFormatInterface, SupplementalSaverInterface, TableEventInterface, FilterSelectorHelperInterface
    {
        /// <summary>
        /// Builds a rate call. parms[0] is the rate-type value and later entries choose the
        /// crossing lists. The result is CDARate_Method_Signature filled with the cube code and an
        /// argument string: the rate-type key/value pair, the time code, the user rate-type code,
        /// then one dimension/member tuple for each other server member. Null means a required
        /// piece is missing.
        /// </summary>
        private string resolveParmsCMfmRateMethod(string[] parms, QueryChunk qc, int renderedIdx, int vm)
        {
            if (parms == null || parms.Length < 1)
            {
                return null;
            }

            if (parms[0] == null || parms[0].Length <= 0)
            {
                return null;
            }

            Table table = (Table)this.view;
            if (table == null)
            {
                return null;
            }

            Query query = table.getQuery();
            if (query == null)
            {
                return null;
            }

            if (query.cube == null)
            {
                return null;
            }

            string[] grL = null;
            string[] gcL = null;

            // Crossing parameters are read from index 1 because index 0 holds the rate-type value.
            if (!getCrossingParameters(parms, 1, out grL, out gcL))
            {
                return null;
            }

            bool calledInRAB;
            // getCrossing resolves the tuples at the rendered cell. When it sets calledInRAB, the
            // literal "0" is returned and no tuple is examined.
            TupleHM[] ts = getCrossing(grL, gcL, qc, renderedIdx, vm, out calledInRAB);
            if (calledInRAB)
            {
                return "0";
            }

            if (ts == null || ts.Length == 0)
            {
                return null;
            }

            // Every argument piece below starts with this separator, so joining the pieces gives a
            // list that begins with a separator and follows the cube code in the signature format.
            string grc = this.getBookController().getArgumentSeparatorInvariant();

            // Know that ts.Length >= 1
            string cubeCode = query.cube.Code;

            // Time does not have to be a parameter, if not specified the current user time is to be used with or without a special user time referral.

            // Switched over to returning over to fixed form "Args" which will need to be renderable by text.
            string tss = "";

            bool usedOneSlicer = false;

            string cdaUserRateType = null;
            string cdaUserTime = null;

            // Tuples whose hierarchy is not a server hierarchy, or whose member is null, add
            // nothing. A rate-type or time role fills its slot, and a later tuple of the same role
            // overwrites an earlier one. Any other server member is appended to tss.
            foreach (TupleHM t in ts)
            {
                if (!t.hierarchy.isServer())
                {
                    if (usedOneSlicer)
                    {
                        return null;
                    }
                }
                else if (t.member == null)
                {
                    if (usedOneSlicer)
                    {
                        return null;
                    }
                }
                else
                {
                    // Case time role.
                    Member m = t.member;

                    // A client calculated member is swapped for the query's read default member of
                    // the same dimension type, so the code passed is the default member's code.
                    if (t.hierarchy.dimensionTypeRole == (int)ModelConstants.DimensionTypeRole.Rate_Type)
                    {
                        if (m.isClientCalculatedMember())
                        {
                            m = query.getReadDefaultMember(t.hierarchy.dimensionTypeId);
                        }
                        cdaUserRateType = grc + quotify(((MetaDataEntity)m).Code);
                    }
                    else if (t.hierarchy.dimensionTypeRole == (int)ModelConstants.DimensionTypeRole.Time)
                    {
                        // Time follows the same substitution as rate type: a client calculated
                        // member is replaced by the read default member before its code is quoted.
                        if (m.isClientCalculatedMember())
                        {
                            m = query.getReadDefaultMember(t.hierarchy.dimensionTypeId);
                        }
                        cdaUserTime = grc + quotify(((MetaDataEntity)m).Code);
                    }
                    // Case else.
                    else if (m.isServer())
                    {
                        // Case normal.
                        tss = tss + grc + ModelConstants.Character_Space + string.Format(ViewConstants.CDA_DMTuple, ((BaseEntityDTO)m.dimensionDTO).code, ((MetaDataEntity)m).Code, grc);
                    }
                }
            }

            // Both a time tuple and a rate-type tuple must appear in the crossing. If either is
            // missing the call is not built, whatever else was collected.
            if (cdaUserRateType == null || cdaUserTime == null)
            {
                return null;
            }

            // With separator ";" and parms[0] "AVG" this gives ";" + quotify(key constant) + ";" +
            // quotify("AVG").
            string ratetype = grc + quotify(ViewConstants.CDARateCXRateRATE_TYPE) + grc + quotify(parms[0]);

            // Argument order is fixed: rate-type pair, time, user rate type, then the other
            // tuples. Reordering the concatenation changes which position the signature sees each
            // value in.
            return string.Format(ViewConstants.CDARate_Method_Signature, cubeCode, ratetype + cdaUserTime + cdaUserRateType + tss);
        }

        /// <summary>
        /// Builds a cross-rate call from three required non-empty parameters. Unlike the rate
        /// method, tuples other than time and rate type are ignored. The result is
        /// CDAXRate_Method_Signature with the cube code, the three quoted parameters, time and rate
        /// type. "0" is returned when the crossing is flagged calledInRAB.
        /// </summary>
        private string resolveParmsCMfmXRateMethod(string[] parms, QueryChunk qc, int renderedIdx, int vm)
        {
            if (parms == null || parms.Length < 3)
            {
                return null;
            }

            if (parms[0] == null || parms[1] == null || parms[2] == null || parms[0].Length <= 0 || parms[1].Length <= 0 || parms[2].Length <= 0)
            {
                return null;
            }

            Table table = (Table)this.view;
            if (table == null)
            {
                return null;
            }

            Query query = table.getQuery();
            if (query == null)
            {
                return null;
            }

            if (query.cube == null)
            {
                return null;
            }

            string[] grL = null;
            string[] gcL = null;

            // The first three entries are values, so crossing parameters start at index 3.
            if (!getCrossingParameters(parms, 3, out grL, out gcL))
            {
                return null;
            }

            bool calledInRAB;
            TupleHM[] ts = getCrossing(grL, gcL, qc, renderedIdx, vm, out calledInRAB);
            if (calledInRAB)
            {
                return "0";
            }

            if (ts == null || ts.Length == 0)
            {
                return null;
            }

            string grc = this.getBookController().getArgumentSeparatorInvariant();

            // Time does not have to be a parameter, if not specified the current user time is to be used with or without a special user time referral.
            // We know that ts.Length >= 1
            string cubeCode = query.cube.Code;

            // Switched over to returning over to fixed form "Args" which will need to be renderable by text.

            bool usedOneSlicer = false;

            string cdaUserRateType = null;
            string cdaUserTime = null;

            // Only server hierarchies with a non-null member whose role is rate type or time
            // contribute. Every other tuple is skipped silently, with no dimension tuple added.
            foreach (TupleHM t in ts)
            {
                if (!t.hierarchy.isServer())
                {
                    if (usedOneSlicer)
                    {
                        return null;
                    }
                }
                else if (t.member == null)
                {
                    if (usedOneSlicer)
                    {
                        return null;
                    }
                }
                else
                    // Case time role.
                    if (t.hierarchy.dimensionTypeRole == (int)ModelConstants.DimensionTypeRole.Rate_Type)
                {
                    Member m = t.member;
                    if (m.isClientCalculatedMember())
                    {
                        // A client calculated rate-type member is replaced by the read default
                        // member of its dimension type before its code is used.
                        m = query.getReadDefaultMember(t.hierarchy.dimensionTypeId);
                    }

                    cdaUserRateType = grc + quotify(((MetaDataEntity)m).Code);
                }
                else if (t.hierarchy.dimensionTypeRole == (int)ModelConstants.DimensionTypeRole.Time)
                {
                    Member m = t.member;
                    if (m.isClientCalculatedMember())
                    {
                        // Same substitution for a client calculated time member.
                        m = query.getReadDefaultMember(t.hierarchy.dimensionTypeId);
                    }

                    cdaUserTime = grc + quotify(((MetaDataEntity)m).Code);
                }
            }

            // Missing time or rate type in the crossing yields null.
            if (cdaUserRateType == null || cdaUserTime == null)
            {
                return null;
            }

            // The three parameters are quoted and each is prefixed with the separator. For
            // example, with ";" this gives ";"+quotify(p0)+";"+quotify(p1)+";"+quotify(p2).
            string sourcetype = grc + quotify(parms[0]) + grc + quotify(parms[1]) + grc + quotify(parms[2]);

            // Time comes before rate type in the argument list, after the three source parameters.
            return string.Format(ViewConstants.CDAXRate_Method_Signature, cubeCode, sourcetype + cdaUserTime + cdaUserRateType);
        }

        /// <summary>
        /// Resolves a member property. parms[0] is a dimension code and parms[1] a property name,
        /// and crossing parameters start at index 2. If the cube exposes the property as a
        /// hierarchy, the property value is returned directly as quoted text. Otherwise the text of
        /// a server property call is built for the crossing member.
        /// </summary>
        private string resolveParmsCMfmPropertyMethod(string[] parms, QueryChunk qc, int renderedIdx, int vm)
        {
            if (parms == null || parms.Length < 2)
            {
                return null;
            }

            if (parms[0] == null || parms[1] == null || parms[0].Length <= 0 || parms[1].Length <= 0)
            {
                return null;
            }

            Table table = (Table)this.view;
            if (table == null)
            {
                return null;
            }

            Query query = table.getQuery();
            if (query == null)
            {
                return null;
            }

            if (query.cube == null)
            {
                return null;
            }

            string[] grL = null;
            string[] gcL = null;

            if (!getCrossingParameters(parms, 2, out grL, out gcL))
            {
                return null;
            }

            bool calledInRAB;
            TupleHM[] ts = getCrossing(grL, gcL, qc, renderedIdx, vm, out calledInRAB);
            if (calledInRAB)
            {
                // In the calledInRAB case this method yields an empty string, whereas the rate
                // methods yield "0".
                return "";
            }

            if (ts == null)
            {
                return null;
            }

            if (ts.Length == 0)
            {
                return null;
            }

            // The first parameter could possibly match more than one hierachy - exact matching should be used and it should be specified to be unique.
            string memberCode = null;

            int thc = -1;

            // Dimension codes are matched case-insensitively by upper-casing both sides. The first
            // matching tuple wins, so the order of ts decides ties.
            for (int h = 0; h < ts.Length; h++)
            {
                if (((BaseEntityDTO)ts[h].hierarchy.dimensionDTO).code.ToUpper().CompareTo(parms[0].ToUpper()) == 0)
                {
                    thc = h;
                    // A matching tuple with no member leaves memberCode null, which ends the call
                    // below.
                    memberCode = ts[h].member == null ? null : ((MetaDataEntity)ts[h].member).Code;
                    break;
                }
            }

            // When no tuple matches, memberCode also stays null, so this check returns before the
            // thc test is reached.
            if (memberCode == null || memberCode.Length <= 0)
            {
                return null;
            }

            if (thc == -1)
            {
                return null;
            }

            // Looks up the property as a hierarchy for the matched tuple's hierarchy. Null means
            // no local value, and the server call below is used instead.
            MemberPropertyHierarchy mph = query.cube.getMemberPropertyHierarchy(ts[thc].hierarchy, parms[1]);

            if (mph != null)
            {
                // Check bottom down first.
                Member nameA = mph.getMemberPropertyValue(ts[thc].member);

                // First try Null Member Property values since this indicates non existing - and normal CDA processing may let some non-existing values through.
                if (nameA != null && ((MetaDataEntity)nameA).Code != null && ((MetaDataEntity)nameA).Code.CompareTo(ModelConstants.FMSMemberPropertyNACode) == 0)
                {
                    // A property value whose code equals the NA code is returned as the quoted NA
                    // code itself, ahead of the name check.
                    return quotify(ModelConstants.FMSMemberPropertyNACode);
                }

                // Otherwise the property value's name is returned quoted. A null value or null
                // name falls through to the server call.
                if (nameA != null && ((MetaDataEntity)nameA).Name != null)
                {
                    return quotify(((MetaDataEntity)nameA).Name);
                }
            }

            string grc = this.getBookController().getArgumentSeparatorInvariant();

            // Placeholders: {0} separator, {1} cube code, {2} dimension code, {3} member code, {4}
            // property name. With ";" the result is name + open paren + cube;dim;member;prop +
            // close paren, each part quoted.
            return string.Format(ViewConstants.FMSConstantCDAPropertyMethodName + Constants.FMSOpenParen + "{1}{0}{2}{0}{3}{0}{4}" + Constants.FMSCloseParen, grc, quotify(((MetaDataEntity)query.cube).Code), quotify(parms[0]), quotify(memberCode), quotify(parms[1]));
        }

        /// <summary>
        /// Resolves a reference to member parms[0] of hierarchy hidx. If the member is in this
        /// chunk on a line matching the current line's nested members, and that line passes the
        /// filter, a cell-reference formula is returned. Otherwise a server member yields the text
        /// of a server GET over the current crossing, and anything else yields null.
        /// </summary>
        private string resolveParmsCMMemberMethod(string[] parms, QueryChunk qc, int hidx, int midx, bool[] frowsA, bool[] fcolsA, bool ignoreRowFilter, bool ignoreColumnFilter, int renderedIdx, int vm, int fvm, int preferredBlock)
        {
            // rmRes stays Unknown until the member is found to be unusable locally (CDAGet or
            // NaN). Whatever is still Unknown after the search becomes CellRef.
            ReferredMemberResolution rmRes = ReferredMemberResolution.Unknown;

            if (parms == null || parms.Length == 0 || parms[0] == null)
            {
                return null;
            }

            ArrayList localMemberIds = new ArrayList();
            Hierarchy mh = null;

            int seqNum = 1;

            int startMemberIdx = -1;
            int endMemberIdx = -1;

            Table ctable = (Table)this.view;
            if (ctable == null)
            {
                return null;
            }

            Query cquery = ctable.getQuery();
            if (cquery == null)
            {
                return null;
            }

            if (qc == null)
            {
                return null;
            }

            Table.ptRenderCMs1.start();

            // Local members come in blocks (one array per block). seqNum, the block count, decides
            // below whether a preferred-block search is tried.
            Member[][] localMembers = qc.getLocalMembers(hidx, midx);
            if (localMembers == null)
            {
                return null;
            }

            seqNum = localMembers.Length;

            // Flattens the ids of every block so membership can be tested with a single Contains
            // call.
            for (int s = 0; s < seqNum; s++)
            {
                for (int a = 0; a < localMembers[s].Length; a++)
                {
                    localMemberIds.Add(((MetaDataEntity)localMembers[s][a]).Id);
                }
            }

            if (localMemberIds == null || localMemberIds.Count <= 0)
            {
                return null;
            }

            // The start and end indexes bound both line searches below, inclusive of the end
            // index.
            startMemberIdx = qc.getLocalMembersStartMemberIndex(hidx, midx);
            endMemberIdx = qc.getLocalMembersEndMemberIndex(hidx, midx);

            // The chunk's hierarchy is mapped to the cube's metadata hierarchy, which is needed to
            // look up parms[0] by name.
            mh = qc.hierarchies[hidx].getMetaDataHierarchy(cquery.cube, cquery);
            if (mh == null)
            {
                return null;
            }

            Table.ptRenderCMs1.end();

            Table.ptRenderCMs2.start();

            Member m;

            // First try searching the current query chunk, get an actual member ref, then search
            m = mh.getMember(parms[0]);
            // A name that does not resolve in the hierarchy yields null.
            if (m == null)
            {
                return null;
            }

            // If not in the query, it depends on whether or not its server based or local.
            if (!localMemberIds.Contains(((MetaDataEntity)m).Id))
            {
                // This means its not in the local query and cannot be overriden.
                if (m.isServer())
                {
                    // Then put in a GET to spreading the value.
                    rmRes = ReferredMemberResolution.CDAGet;
                }
                else
                {
                    // Otherwise its an error.
                    rmRes = ReferredMemberResolution.NaN;
                }
            }

            Table.ptRenderCMs2.end();

            // spos will hold the chunk line index of the matched member, with -1 meaning no match.
            int spos = -1;

            Table.ptRenderCMs3.start();

            // We can only resolve it if its in the other dimension, so there can be just one member for a non filter.
            // Otherwise, we must produce a CDAGET.
            if (rmRes == ReferredMemberResolution.Unknown)
            {
                // crossMC is the member tuple of the current line midx. Candidate lines must equal
                // it at every position after hidx, except positions holding member property
                // values, which match anything.
                Member[] crossMC = qc.getMembers(midx);

                // With several blocks, lines whose block index for hidx equals preferredBlock are
                // tried first.
                if (seqNum > 1)
                {
                    // For the preferred block search for rows.
                    if (preferredBlock >= 0 && preferredBlock < seqNum)
                    {
                        for (int v = startMemberIdx; v <= endMemberIdx; v++)
                        {
                            int[] hbcx;
                            Member[] trow = qc.getMembers(v, out hbcx);
                            if (hbcx[hidx] == preferredBlock)
                            {
                                bool allEq = true;
                                bool hasMemPropRow = false;

                                // Only lines whose member at hidx is the referenced member are
                                // compared further.
                                if (((MetaDataEntity)trow[hidx]).Id == ((MetaDataEntity)m).Id)
                                {
                                    for (int q = hidx + 1; q < trow.Length; q++)
                                    {
                                        if (trow[q].isMemberPropertyValue())
                                        {
                                            hasMemPropRow = true;
                                        }

                                        // Nested positions after hidx must carry the same member
                                        // id, unless the candidate holds a property value there.
                                        if (((MetaDataEntity)trow[q]).Id != ((MetaDataEntity)crossMC[q]).Id && !trow[q].isMemberPropertyValue())
                                        {
                                            allEq = false;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    allEq = false;
                                }

                                if (allEq)
                                {
                                    // A line that matched through property values is accepted only
                                    // if it is visible (filter ignored or its flag set). Otherwise
                                    // the search continues, so a hidden property line never blocks
                                    // a later match.
                                    if (hasMemPropRow)
                                    {
                                        bool[] fca = (cquery.rowQueryChunk == qc) ? frowsA : fcolsA;

                                        if (((cquery.rowQueryChunk == qc) ? ignoreRowFilter : ignoreColumnFilter) || (fca[v]))
                                        {
                                            spos = v;
                                            break;
                                        }

                                        continue;
                                    }

                                    spos = v;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Without a preferred-block hit, all lines in range are searched with the same
                // rules, and the first acceptable one wins.
                if (spos == -1)
                {
                    for (int v = startMemberIdx; v <= endMemberIdx; v++)
                    {
                        Member[] trow = qc.getMembers(v);
                        bool allEq = true;
                        bool hasMemPropRow = false;

                        if (((MetaDataEntity)trow[hidx]).Id == ((MetaDataEntity)m).Id)
                        {
                            for (int q = hidx + 1; q < trow.Length; q++)
                            {
                                if (trow[q].isMemberPropertyValue())
                                {
                                    hasMemPropRow = true;
                                }

                                if (((MetaDataEntity)trow[q]).Id != ((MetaDataEntity)crossMC[q]).Id && !trow[q].isMemberPropertyValue())
                                {
                                    allEq = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            allEq = false;
                        }

                        if (allEq)
                        {
                            if (hasMemPropRow)
                            {
                                bool[] fca = (cquery.rowQueryChunk == qc) ? frowsA : fcolsA;

                                if (((cquery.rowQueryChunk == qc) ? ignoreRowFilter : ignoreColumnFilter) || (fca[v]))
                                {
                                    spos = v;
                                    break;
                                }

                                continue;
                            }

                            spos = v;
                            break;
                        }
                    }
                }

                bool validSel = true;

                if (spos != -1)
                {
                    // Look at if the row being searched for is a filter valid usage of a filter, if not next resolution is given to GET.
                    bool[] fca = (cquery.rowQueryChunk == qc) ? frowsA : fcolsA;

                    // A plain match is accepted only when the filter is ignored or the matched
                    // line is visible. A hidden line sends resolution to GET for server members,
                    // or to NaN for others.
                    validSel = (((cquery.rowQueryChunk == qc) ? ignoreRowFilter : ignoreColumnFilter) || (fca[spos]));
                }
                else
                {
                    validSel = false;
                }

                if (!validSel)
                {
                    // This means its not in the local query and cannot be overriden.
                    if (m.isServer())
                    {
                        // Then put in a GET to spreading the value.
                        rmRes = ReferredMemberResolution.CDAGet;
                    }
                    else
                    {
                        // Otherwise its an error.
                        rmRes = ReferredMemberResolution.NaN;
                    }
                }
            }

            Table.ptRenderCMs3.end();

            // Unknown at this point means the member is local and a visible matching line exists.
            if (rmRes == ReferredMemberResolution.Unknown)
            {
                rmRes = ReferredMemberResolution.CellRef;
            }

            if (rmRes == ReferredMemberResolution.Unknown)
            {
                return null;
            }

            TupleHM[] fcrossTuple = null;

            if (rmRes == ReferredMemberResolution.CDAGet)
            {
                // Since its a CDA GET, every other hierarchy must be server and replace the string/memberid reps in the CrossTuple.
                if (cquery.rowQueryChunk == qc)
                {
                    // Coordinates are (line, vm) when qc is the row chunk and swapped for the
                    // column chunk, so the crossing is read at the same cell either way.
                    fcrossTuple = cquery.getCrossing(new QueryCoordinate(renderedIdx, vm), ModelConstants.CrossingQueryMode.CalculatedMemberQuery, false);
                }
                else
                {
                    fcrossTuple = cquery.getCrossing(new QueryCoordinate(vm, renderedIdx), ModelConstants.CrossingQueryMode.CalculatedMemberQuery, false);
                }

                ArrayList a = new ArrayList();

                // The crossing is rebuilt: the tuple for the referenced dimension type gets member
                // m, and filter tuples are left out. A non-filter tuple with a non-server member
                // sets NaN and stops, so neither branch below runs and null is returned.
                foreach (TupleHM t in fcrossTuple)
                {
                    if (t.hierarchy.dimensionTypeId == mh.dimensionTypeId)
                    {
                        a.Add(new TupleHM(m, t.hierarchy, ""));
                    }
                    else if (!t.hierarchy.isFilter())
                    {
                        if (!t.member.isServer())
                        {
                            // Invalid situation.
                            rmRes = ReferredMemberResolution.NaN;
                            break;
                        }

                        a.Add(t);
                    }
                }

                // Filters are dropped - Hub should remove the proper filter issues.
                fcrossTuple = (TupleHM[])a.ToArray(typeof(TupleHM));
            }

            if (rmRes == ReferredMemberResolution.CDAGet)
            {
                // The rebuilt crossing is handed to the table's CDA string builder.
                return ctable.getCDAString(fcrossTuple, ViewConstants.ApplyTableStylesSetting.CDA_OTHER_PROPERTIES_ONLY, true, false);
            }
            else if (rmRes == ReferredMemberResolution.CellRef)
            {
                bool[] fca = (cquery.rowQueryChunk == qc) ? frowsA : fcolsA;
                bool ignoreFilter = (cquery.rowQueryChunk == qc) ? ignoreRowFilter : ignoreColumnFilter;
                // skips counts the lines before spos that are visible (all of them when the filter
                // is ignored), giving spos's rendered position. For example, spos 3 with flags
                // [true,false,true] gives skips 2.
                int skips = 0;
                // Rows needs to be adjusted if filtered.
                // Will not count any rows considered UnF as they are wholly ignored.
                for (int w = 0; w < spos; w++)
                {
                    if (ignoreFilter || fca[w])
                    {
                        skips++;
                    }
                }

                // For a row chunk the matched line is the row and fvm the column; a column chunk
                // swaps them.
                int rpos = (cquery.rowQueryChunk == qc) ? skips : fvm;
                int cpos = (cquery.rowQueryChunk == qc) ? fvm : skips;

                return this.getCellRefFormula(new DataChunkCoordinate(rpos, cpos));
            }

            // Reached only when resolution ended as NaN.
            return null;
        }

        /// <summary>
        /// Maps an integer cell value to an Excel error through the listed cases. The return value
        /// is true only for a listed case. For an unlisted value it returns false and terr is left
        /// at xlErrNull.
        /// </summary>
        private bool getCvErr(int cellValue, out Microsoft.Office.Interop.Excel.XlCVError terr)
        {
            bool ret = true;
            terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrNull;

            switch (cellValue)
            {
                /* Data type value /DCOM status */
                case -2146826288:
                    terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrNull;
                    break;
                case -2146826281:
                    terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrDiv0;
                    break;
                case -2146826273:
                    terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrValue;
                    break;
                case -2146826265:
                    terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrRef;
                    break;
                case -2146826259:
                    terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrName;
                    break;
                case -2146826252:
                    terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrNum;
                    break;
                case -2146826246:
                    terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrNA;
                    break;
                default:
                    ret = false;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Check to see if the parameter is a valid CDA value for a given type.
        /// </summary>
        /// <param name="objectValue">value from cell</param>
        /// <returns>if valid</returns>
        public bool checkCDAValue(object objectValue)
        {
            bool retVal = true;

            // Only boxed int values are examined; values of any other type count as valid.
            if (objectValue is int)
            {
                Microsoft.Office.Interop.Excel.XlCVError terr = Microsoft.Office.Interop.Excel.XlCVError.xlErrNA;

                if (this.getCvErr((int)objectValue, out terr))
                {
                    // Of the recognised error values, only the one mapped to xlErrNum makes the
                    // value invalid.
                    if (terr == Microsoft.Office.Interop.Excel.XlCVError.xlErrNum)
                    {
                        retVal = false;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Get the cv cell formula.
        /// </summary>
        /// <param name="cv">calculated value</param>
        /// <returns>cell formula</returns>
        public string getFormula(CalculatedValue cv)
        {
            // A visible formula cell takes precedence. Only when none exists is the
            // hidden-worksheet location, and then the temp formula, used.
            Microsoft.Office.Interop.Excel.Range fcell = this.getFormulaCell(cv);

            if (fcell != null)
            {
                // Clearing the hidden coordinates means a later call with no visible cell skips
                // the hidden lookup and returns the temp formula.
                cv.hiddenRow = -1;
                cv.hiddenColumn = -1;

                return fcell.getFormulaInvariantAsString();
            }
            else
            {
                // Return the hidden cell formula if it exists.
                if (cv.hiddenRow != -1 && cv.hiddenColumn != -1)
                {
                    // The hidden cell's formula text is a cell reference. It is resolved to its
                    // target range, and that range's formula is what gets returned.
                    Microsoft.Office.Interop.Excel.Range hfcell = null;

                    BookController bc = (BookController)getBookController();

                    if (bc != null)
                    {
                        Microsoft.Office.Interop.Excel.Worksheet hws = bc.getHiddenWorksheet();
                        if (hws != null)
                        {
                            hfcell = (Microsoft.Office.Interop.Excel.Range)hws.Cells[cv.hiddenRow, cv.hiddenColumn];
                            if (hfcell != null)
                            {
                                // We need to convert it to a range o we can ignore any trailing absolute markers.
                                Microsoft.Office.Interop.Excel.Range tmpRange = null;

                                tmpRange = getRangeFromCellRef(hfcell.getFormulaInvariantAsString());

                                if (tmpRange != null)
                                {
                                    // For a writeable table the target formula is stored once as
                                    // the temp formula and the stored text is returned on later
                                    // calls. Otherwise the target is read fresh each time.
                                    if (this.view != null && ((Table)this.view).isWriteable(false))
                                    {
                                        string unadjFormula = cv.getTempFormula();

                                        // True when the temp formula is null or empty, so an
                                        // existing temp formula is never overwritten here.
                                        if (!(unadjFormula != null && unadjFormula.Length > 0) || unadjFormula.CompareTo("") == 0)
                                        {
                                            cv.setTempFormula(tmpRange.getFormulaInvariantAsString());
                                        }

                                        return cv.getTempFormula();
                                    }
                                    else
                                    {
                                        return tmpRange.getFormulaInvariantAsString();
                                    }
                                }
                            }
                        }
                    }
                }

                // Falls back to the temp formula, which may be null, when no hidden cell or target
                // range resolves.
                return cv.getTempFormula();
            }
        }

        /// <summary>
        /// Get the cv cell.
        /// </summary>
        /// <param name="cv">calculated value</param>
        /// <returns>the range containing the calculated value's cell containing the formula in the worksheet</returns>
        public Microsoft.Office.Interop.Excel.Range getFormulaCell(CalculatedValue cv)
        {
            // Returns null when there is no view, query or cube, no calculated values, no
            // writeable area or no chunks. Otherwise it scans value chunks for a cell whose
            // crossing equals cv, then asks the hidden calculated value manager.
            if (this.view == null)
            {
                return null;
            }

            Table mytable = (Table)this.view;
            Query q = mytable.getQuery();
            if (q == null)
            {
                return null;
            }

            if (q.cube == null)
            {
                return null;
            }

            // No calcs of this kind in this table.
            if (mytable.calculatedValues == null || mytable.calculatedValues.Length == 0)
            {
                return null;
            }

            // If its not writeable we cant check it against writeable spots because it has none.
            if (!mytable.isWriteable(false))
            {
                return null;
            }

            // In case its posted back early.
            if (mytable.chunks == null || mytable.chunks.Length == 0)
            {
                return null;
            }

            // Validation failures are only traced, so the search still runs.
            try
            {
                ((BookController)getBookController()).validateViewControllers();
            }
            catch (Exception e)
            {
                Global.TraceException(e, string.Empty, Global.DebugMessageLevel.SourceTrace);
            }

            Excel.Worksheet ws = this.getWorksheet();
            Excel.Range start, end, check;

            // Chunk rows and columns are 1-based offsets from the table's anchor, hence the -1.
            // For example, a table at row 5 with chunk startRow 3 starts at worksheet row 7.
            int rowa = this.row;
            int cola = this.column;

            foreach (Chunk chi in mytable.chunks)
            {
                if (chi.type == ViewConstants.ChunkType.Value_Chunk)
                {
                    start = ws.Cells[rowa + chi.startRow - 1, cola + chi.startColumn - 1] as Excel.Range;
                    end = ws.Cells[rowa + chi.endRow - 1, cola + chi.endColumn - 1] as Excel.Range;

                    check = ws.get_Range(start, end);
                    int dim1 = check.Rows.Count;
                    int dim2 = check.Columns.Count;

                    // Because its range but offline, some values are short circuited away into UnF or calcs.
                    try
                    {
                        // g and h are 1-based range indexes, while the lattice is 0-based. The
                        // first cell whose crossing equals cv is returned.
                        for (int g = 1; g <= dim1; g++)
                        {
                            for (int h = 1; h <= dim2; h++)
                            {
                                if (mytable.crossingLattice[g - 1, h - 1].equals((Crossing)cv, q))
                                {
                                    return check[g, h] as Excel.Range;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception in one chunk is traced and the scan moves on to the next
                        // chunk.
                        Global.TraceException(e, string.Empty, Global.DebugMessageLevel.SourceTrace);
                    }
                }
            }

            // If this calculated value is not in the visual area, it resides in the hidden area, we can access it directly by a method call.
            HiddenCalculatedValueManager hcvm = ((BookController)this.getBookController()).getHiddenCalculatedValueManager();
            // A value with no visible cell is looked up through the hidden calculated value
            // manager.
            if (hcvm != null)
            {
                return hcvm.getFormulaCell(cv, this);
            }

            return null;
        }

        /// <summary>
        /// Returns null without a worksheet or book controller. Otherwise resolution is delegated
        /// with this table's worksheet and the exception flag.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range getRangeFromCellRefBase(string cellRef, bool suppressExceptions)
        {
            Excel.Worksheet ws = this.getWorksheet();
            if (ws == null)
            {
                return null;
            }

            BookController sc = this.getBookController();
            if (sc == null)
            {
                return null;
            }

            return sc.getRangeFromCellRef(cellRef, ws, suppressExceptions);
        }

        public Microsoft.Office.Interop.Excel.Range getRangeFromCellRef(string cellRef)
        {
            // Resolution with exceptions allowed to surface.
            return this.getRangeFromCellRefBase(cellRef, false);
        }

        public Microsoft.Office.Interop.Excel.Range getRangeFromCellRefAndSuppressExceptions(string cellRef)
        {
            // Same resolution, but the book controller is told to suppress exceptions.
            return this.getRangeFromCellRefBase(cellRef, true);
        }

        // **************** ABSTRACT INIT METHOD OVERRIDE ****************
        public override void init()
        {
            // Base initialisation runs first, then slicers are removed by name from the worksheet,
            // before the table is wired to its callbacks.
            base.init();

            this.removeSlicersByName(this.getWorksheet());

            Table ltable = (Table)this.view;

            if (ltable != null)
            {
                // The table and each of its calculated values call back into this controller for
                // calculated-value work.
                ltable.setCalculatedValueInterface(this);
                if (ltable.calculatedValues != null && ltable.calculatedValues.Length != 0)
                {
                    foreach (CalculatedValue cv in ltable.calculatedValues)
                    {
                        cv.setCalculatedValueInterface(this);
                    }
                }

                // Calculated members use the book controller, both at table level and on each
                // member below, while render, evaluation, formatting and events use this
                // controller.
                ltable.setCalculatedMemberInterface(this.getBookController());
                ltable.setCalculatedMemberRenderInterface(this);
                ltable.setCalculatedMemberEvaluatorInterface(this);
                ltable.setChunkValueFormat(this);
                ltable.setTableEventInterface(this);

                ltable.tableController = this;

                if (ltable.calculatedMembers != null && ltable.calculatedMembers.Length != 0)
                {
                    foreach (CalculatedMember clm in ltable.calculatedMembers)
                    {
                        clm.setCalculatedMemberInterface(this.getBookController());
                    }
                }

                // Styles are initialised last, after every callback is in place.
                ltable.initTableStyles();
            }
        }

        /// <summary>
        /// What to do when a slicer selection is changed.
        /// </summary>
        /// <param name="slicerName">target slicer name</param>
        public void slicerSelect(string slicerName)
        {
            // Without slicer combos nothing happens, and the shown-values bracket below is
            // skipped.
            if (this.slicerCombos == null || this.slicerCombos.Length == 0)
            {
                return;
            }

            // Shown calculated values are added to the range before the update and removed at the
            // end, whether or not a combo matched.
            this.addShownCalculatedValuesToCVRange();

            foreach (SlicerCombo sc in this.slicerCombos)
            {
                // Only the first combo whose name matches exactly is handled, then the loop ends.
                if (sc.name.CompareTo(slicerName) == 0)
                {
                    Table thisTable = (Table)this.view;

                    // The table is marked as updating slicers for the duration and reset to
                    // UPDATE_NONE afterwards.
                    thisTable.tableAction = Table.TableActionType.UPDATE_SLICERS;

                    Member[] selected = new Member[sc.getSlicerNumHierarchies()];

                    bool isNull = false;
                    int cmb = 0;
                    int[] changedHierIds = null;

                    // Returns the selected member per slicer hierarchy, the combo index used for
                    // positioning, and the indexes of the hierarchies that changed.
                    selected = sc.getSelectedMember(out isNull, out cmb, out changedHierIds);

                    if (changedHierIds.Length != 0)
                    {
                        Member[] newMembers = new Member[changedHierIds.Length];

                        // Only the changed hierarchies' members are passed on, in the same order
                        // as their indexes.
                        for (int a = 0; a < changedHierIds.Length; a++)
                        {
                            newMembers[a] = selected[changedHierIds[a]];
                        }

                        thisTable.ChangeSlicers(changedHierIds, newMembers, true);

                        // Select beginning of combo box chunk.
                        // For chunks that have more than one slicer it needs to direct you to the correct slicer that escalated the chunk.
                        try
                        {
                            Microsoft.Office.Interop.Excel.Worksheet ws = getWorksheet();
                            // Worksheet position is chunk start plus table anchor minus one, plus
                            // the combo's offset inside the chunk minus one. For example, startRow
                            // 2, table row 10 and member row 3 give 2+10-1+2 = 13.
                            int aRow = sc.chunk.startRow + thisTable.row - 1 + (sc.chunk.getMemberRow(cmb) - 1);
                            int aCol = sc.chunk.startColumn + thisTable.column - 1 + (sc.chunk.getMemberColumn(cmb) - 1);
                            (ws.Cells[aRow, aCol] as Excel.Range).Select();
                        }
                        catch (Exception e)
                        {
                            // A failed selection is traced only, so the table action is still
                            // reset.
                            Global.TraceException(e, string.Empty, Global.DebugMessageLevel.SourceTrace);
                        }
                    }

                    thisTable.tableAction = Table.TableActionType.UPDATE_NONE;

                    break;
                }
            }

            this.removeShownCalculatedValuesFromCVRange();
        }
    }
}
