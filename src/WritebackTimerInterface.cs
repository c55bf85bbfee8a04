/*
 * Lets a caller notify a timer thread for a BookController, optionally forcing a write.
 */
using System;
using Com.Sas.Ses.OfficeIntegration.Dialogs;


namespace PririTor
{
    using SMath = System.Math;

    public interface WritebackTimerInterface
    {
        void notifyTimerThread(BookController bc, bool forceWrite = false);
    }
}
