/*
 * Runs an async callback repeatedly on a System.Timers.Timer whose period is ten seconds less than
 * the given timeout. Enable attaches the Elapsed handler and starts the timer, and Enable(false)
 * detaches it and stops it. Each tick stops the timer, awaits the callback and then restarts it,
 * so the period counts from the end of one callback to the next tick. Dispose stops and releases
 * the timer.
 */
using NLog;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace AudioOutputPlugin.Types
{
    internal class KeepAliveTimer : IDisposable
    {
        #region Private fields
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private Timer _keepAliveTimer;
        private Func<Task> _callback;
        private ushort _timeout;
        private bool _disposed;
        #endregion

        #region Public properties
        public ushort Timeout => _timeout;

        /// <summary>
        /// Seconds between ticks, ten below Timeout: the default 60 gives 50.
        /// </summary>
        public ushort Interval => (ushort) (Timeout - 10);
        #endregion

        #region Public functions
        public KeepAliveTimer(Func<Task> callback, ushort timeout = 60)
        {
            _callback = callback;
            _timeout = timeout;
            // Interval is in seconds while Timer takes milliseconds, so 50 becomes 50000 ms.
            _keepAliveTimer = new Timer(Interval*1000);
        }

        public void Enable(bool enable = true)
        {
            if (enable)
            {
                _keepAliveTimer.Elapsed += KeepAliveTimer_Elapsed;
                _keepAliveTimer.Start();
            }
            else
            {
                _keepAliveTimer.Elapsed -= KeepAliveTimer_Elapsed;
                _keepAliveTimer.Stop();
            }
        }

        /// <summary>
        /// The timer is stopped while the callback runs so ticks cannot overlap; null checks allow
        /// for disposal while awaiting. A failed callback is logged and the timer starts again.
        /// </summary>
        private async void KeepAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _keepAliveTimer?.Stop();
            try
            {
                await _callback();
            }
            catch (Exception error)
            {
                Log.Error(error, "Keep-alive callback threw");
            }
            _keepAliveTimer?.Start();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Detaches the handler and stops the timer before disposing it, so no further
                    // ticks reach the callback.
                    Enable(false);
                    _keepAliveTimer.Dispose();
                    _keepAliveTimer = null;
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
