using System.Threading;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{
    /// <summary>
    /// Runs a delegate once, after a delay, on a background thread of its own (named by the identifier), unless
    /// the timer is cancelled first.
    /// </summary>
    public class TimerThread
    {
        private readonly string _identifier;
        private readonly int _delay;
        private readonly bool _forceWrite;
        private readonly ManualResetEvent _cancelled = new ManualResetEvent(false);

        public TimerThread(string identifier, int delay, bool forceWrite)
        {
            _identifier = identifier;
            _delay = delay;
            _forceWrite = forceWrite;
        }

        public void RunTimer(NoParameterDelegate call)
        {
            Thread thread = new Thread(() =>
            {
                if (_cancelled.WaitOne(_delay))
                    return;
                Global.DebugMessage(_identifier + ": running" + (_forceWrite ? " (forced write)" : ""), Global.DebugMessageLevel.DEBUG);
                call();
            });
            thread.Name = _identifier;
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public void cancelTimer()
        {
            _cancelled.Set();
        }
    }
}
