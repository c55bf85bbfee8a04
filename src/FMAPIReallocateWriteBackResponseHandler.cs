/*
 * Connects the add-in's cell writes to a book's write-back machinery. FMAPICubeWriteBackConsumer
 * checks each crossing being written and builds an ODCS fact record for it. Once records are
 * gathered, it fills in fact set, form set, currency, FM object and read crossing details.
 * FMAPIReallocateWriteBackResponseHandler keeps the first write-back return code seen for each
 * keyed-in crossing in postRcsDict, from either the preprocessing or the postprocessing path, so
 * results can be mapped back to the crossings written. It also logs stored failures.
 */
using Com.Sas.Ses.OfficeIntegration.Model;
using static Com.Sas.Ses.OfficeIntegration.Model.CommonUtils;
using Com.Sas.Ses.OfficeIntegration.View;
using System.Collections.Generic;

namespace PririTor
{
    /// <summary>
    /// Response handler that records the write-back result for each keyed-in crossing.
    /// </summary>
    public class FMAPIReallocateWriteBackResponseHandler : TableController.ReallocateWriteBackResponseHandler
    {
        /// <summary>
        /// Holds one return code per keyed-in crossing, found through Crossing's own equality. The
        /// first code recorded wins, so a later postprocessing result never replaces an earlier
        /// preprocessing failure for the same crossing.
        /// </summary>
        public Dictionary<Crossing, WriteBackReturn> postRcsDict;

        public FMAPIReallocateWriteBackResponseHandler() :
            base()
        {
            postRcsDict = new Dictionary<Crossing, WriteBackReturn>();
        }

        public override void processPreprocessingFailure(Crossing keyedInCrossing, WriteBackReturn wbr)
        {
            // The base handler runs first; the code is then stored only if this crossing has no
            // entry yet.
            base.processPreprocessingFailure(keyedInCrossing, wbr);

            if (!postRcsDict.ContainsKey(keyedInCrossing))
            {
                postRcsDict.Add(keyedInCrossing, wbr);
            }
        }

        public override void processPostprocessingResult(WriteBackReturn wbr, WriteBackData wbd)
        {
            base.processPostprocessingResult(wbr, wbd);

            // The key is the record's keyedInCrossing, the same key the preprocessing path uses,
            // so both paths share one entry per crossing.
            if (!postRcsDict.ContainsKey(wbd.keyedInCrossing))
            {
                postRcsDict.Add(wbd.keyedInCrossing, wbr);
            }
        }

        /// <summary>
        /// Logs a failure message for each stored failed write-back record.
        /// </summary>
        public override void handleStoredFailures()
        {
            // failureDict is inherited and groups records by failure reason; a null or empty
            // dictionary logs nothing. The base implementation is not called, so the debug output
            // is the only effect.
            if (failureDict != null && failureDict.Count > 0)
            {
                foreach (WriteBackReturn reason in failureDict.Keys)
                {
                    List<WriteBackData> wbrList = failureDict[reason];

                    if (wbrList.Count > 0)
                    {
                        // The message depends only on the reason, so it is built once per reason
                        // and logged once per record. For example, three records with one reason
                        // give three identical LOW-level messages.
                        string s = CommonUtils.getWriteBackFailureString(reason);

                        foreach (WriteBackData wbDRecord in wbrList)
                        {
                            Global.DebugMessage(s, Global.DebugMessageLevel.LOW);
                        }
                    }
                }
            }
        }
    }


    public class FMAPICubeWriteBackConsumer : WriteBackConsumerInterface
    {
        /// <summary>
        /// Both fields hold the Book passed to the constructor, seen through two different
        /// interfaces.
        /// </summary>
        private WriteBackProviderWriteConsumerInterface _wbpwci;
        private Book _book;

        /** @see com.sas.ses.ml.model.WriteBackConsumerInterface#getWriteBackProviderWriteConsumerInterface() */
        public WriteBackProviderWriteConsumerInterface getWriteBackProviderWriteConsumerInterface()
        {
            return _wbpwci;
        }

        /** @see com.sas.ses.ml.model.WriteBackConsumerInterface#getWriteBackConsumerInformation
         *       (com.sas.ses.ml.model.CrossingWriteBack, com.sas.ses.ml.model.WriteBackResponseHandler) */
        public WriteBackReturn getWriteBackConsumerInformation(CrossingWriteBack cwb, WriteBackResponseHandler wbrh,
                                out WriteBackConsumerInformation wbci)
        {
            wbci = null;
            // Each check returns its first non-Success code and leaves wbci null. The order is:
            // gather the write crossing, check cell writeability, then verify the number.
            WriteBackReturn wbRC = cwb.dataVerifyAndGatherWriteCrossing();

            if (wbRC != WriteBackReturn.Success)
                return wbRC;

            // Writeability is read from the cube named by cubeCode for the gathered write tuples.
            // Any value other than Default makes the crossing NotEditable.
            if (_book.getCube(cwb.cubeCode).getCellWriteability(cwb.writeTuples) != Constants.MemberWriteability.Default)
            {
                return WriteBackReturn.NotEditable;
            }

            wbRC = cwb.verifyAndUpdateNumber();
            if (wbRC != WriteBackReturn.Success)
                return wbRC;

            // The write crossing is built from the gathered write tuples;
            // oldValue and keyedInValue are cast to double here.
            WriteBackConsumerInformationODCSFact ret =
                new WriteBackConsumerInformationODCSFact(cwb.keyedInCrossing, new Crossing(cwb.writeTuples, _book.getCube(cwb.cubeCode)), cwb.cubeCode, cwb.getTableId(),
                        cwb.parentCellImpacted(), true, cwb.dependsOnSuppWriteback, (double)cwb.oldValue, (double)cwb.keyedInValue);

            //for server with multiple providers, need to route to the correct one
            ret.wbpi = _wbpwci.getWriteBackProvider("ODCS_Fact");
            // wbci is set only on this success path.
            wbci = ret;

            return WriteBackReturn.Success;
        }

        /** @see com.sas.ses.ml.model.WriteBackConsumerInterface#completeWriteBackRecords
         *       (com.sas.ses.ml.model.WriteBackResponseHandler, java.util.List) */
        public void completeWriteBackRecords(WriteBackResponseHandler wbrh, List<WriteBackData> wbRecords)
        {
            foreach (WriteBackData wbd in wbRecords)
            {
                Cube cube = _wbpwci.getCube(wbd.cubeCode);
                // Each record must be a WriteBackDataODCS; any other type throws
                // InvalidCastException here and stops the loop.
                WriteBackDataODCS odcsWbd = (WriteBackDataODCS)wbd;
                TupleHM[] writeHMs = (wbd.writeCrossing.getTuples(cube));

                TargetProviderInterface tpi = cube.serverProvider.getTPI();
                int ftFormSetId = -1;
                int wbCurr = -1;

                // Without a target provider, formSetId and currency stay -1, and that -1 form set
                // is still passed to getCalculatedFmObjectId and getFMObjectInfo.
                if (tpi != null)
                {
                    ftFormSetId = tpi.getFormSetId();
                    wbCurr = tpi.getWritebackCurrency(writeHMs);
                }

                // The fact set and the formula fact set both take the cube's writeable fact set.
                odcsWbd.factSetId = cube.writeableFactSetID;
                odcsWbd.formSetId = ftFormSetId;
                odcsWbd.formulaFactSetId = cube.writeableFactSetID;
                odcsWbd.calculatedFmObjectId = Table.getCalculatedFmObjectId(ftFormSetId);
                odcsWbd.currency = wbCurr;
                odcsWbd.writeHMs = writeHMs;
                odcsWbd.vCube = cube.Id;
                odcsWbd.rollUpsAreWritable = false;
                int fmObjectId = -1;
                string objectTypeName = "";

                wbrh.getFMObjectInfo(ftFormSetId, out fmObjectId, out objectTypeName);
                odcsWbd.fmObjectId = fmObjectId;
                odcsWbd.objectTypeName = objectTypeName;

                //Add readHMs and readCrossing
                odcsWbd.readHMs = Query.getCrossing(cube, writeHMs, Constants.CrossingQueryMode.AddIn_FindTupleInCrossing, false);
                // The read crossing is built from readHMs, so it must follow the query that sets
                // them. That query runs in AddIn_FindTupleInCrossing mode over the write tuples.
                odcsWbd.readCrossing = new Crossing(odcsWbd.readHMs, cube);
            }
        }

        /// <summary>
        /// Creates a WriteBackContext.
        /// </summary>
        public WriteBackContext getWriteBackContext()
        {
            // The context is the same on every call: 0, the FMS application type string, four -1
            // values and an empty int array.
            return
                new BookWriteBackContext(0, Constants.FMS_APPTYPE_STR,
                        -1, -1, -1,
                        -1, new int[0]);

        }

        /// <summary>
        /// Returns the original value unchanged.
        /// </summary>
        /// <param name="tuples"></param>
        /// <param name="originalValue"></param>
        /// <returns></returns>
        public double getValueForWriteback(TupleHM[] tuples, double originalValue)
        {
            return originalValue;
        }

        public void notifyConsumerOfWriteBackDataRecord(WriteBackData wbd)
        {
            //do nothing for this consumer
        }

        /// <summary>
        /// FMAPICubeWriteBackConsumer constructor.
        /// </summary>
        /// <param name="book"></param>
        public FMAPICubeWriteBackConsumer(Book book)
        {
            // The book serves as the write-consumer provider interface, which supplies cubes and
            // the ODCS_Fact provider. It is also the book whose cubes are checked for
            // writeability.
            _wbpwci = book;
            _book = book;
        }        
    }
}
