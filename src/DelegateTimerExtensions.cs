namespace PririTor
{
    public static class DelegateTimerExtensions
    {
        /// <summary>
        /// Restarts a delayed call: any pending timer passed by ref is cancelled and replaced, so
        /// only the latest request runs. A forced write runs with no delay.
        /// </summary>
        public static void callAfterDelay(this NoParameterDelegate delegateTimer, ref TimerThread timerThread, int delay, string identifier, bool forceWrite = false)
        {
            // Cancelling before creating the new timer keeps two runs of the same delegate from
            // both firing.
            if (timerThread != null)
            {
                // Stop timer thread first.
                timerThread.cancelTimer();
                timerThread = null;
            }

            if (forceWrite)
            {
                // If we're going to force a write, don't delay before doing so - do it immediately.
                delay = 0;
            }

            timerThread = new TimerThread(identifier, delay, forceWrite);
            timerThread.RunTimer(delegateTimer);
        }
    }
}
