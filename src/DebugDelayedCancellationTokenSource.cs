/*
 * Gives a cancellation token that fires once a delay has run, but only if the delay ended no later
 * than delay plus window after the stopwatch started; a wait measured longer than that restarts
 * with a fresh stopwatch. The constructor starts the wait, and Dispose cancels the token if the
 * wait has not already done so. With a 1000 ms delay and the default 3000 ms window, a wait
 * measured at 1010 ms cancels the token, while one measured at 4500 ms starts another 1000 ms
 * wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace OpenOCD
{
    public class DebugDelayedCancellationTokenSource : IDisposable
    {
        private CancellationTokenSource _cts;
        private TimeSpan _delay;
        private Stopwatch _stopwatch;
        private TimeSpan _window;
        private bool _cancelled;

        public DebugDelayedCancellationTokenSource(int delay)
            : this(TimeSpan.FromMilliseconds(delay), TimeSpan.FromMilliseconds(3000))
        {
        }

        public DebugDelayedCancellationTokenSource(int delay, int window)
            : this(TimeSpan.FromMilliseconds(delay), TimeSpan.FromMilliseconds(window))
        {
        }

        public DebugDelayedCancellationTokenSource(TimeSpan delay, TimeSpan window)
        {
            _delay = delay;
            _cts = new CancellationTokenSource();
            _stopwatch = Stopwatch.StartNew();
            _window = window;
            _cancelled = false;

            // Not awaited, so the constructor returns while the wait runs; its exceptions are
            // handled inside WaitAsync.
            WaitAsync();
        }

        public CancellationToken Token => _cts.Token;

        private async Task WaitAsync()
        {
            try
            {
                // Dispose cancels the token, which ends a pending delay with no timer left behind.
                await Task.Delay(_delay, _cts.Token);
            }
            catch (Exception)
            {
                // Any exception, including the cancellation raised when Dispose cancels the token,
                // ends the wait without setting _cancelled.
                return;
            }
            _stopwatch.Stop();

            if (_stopwatch.Elapsed > (_delay + _window))
            {
                _stopwatch = Stopwatch.StartNew();
                this.WaitAsync();
            }
            else
            {
                // A delay that ends at, or by timer granularity just under, its length cancels too.
                // Dispose may have run on another thread meanwhile.
                try
                {
                    _cts?.Cancel();
                }
                catch (ObjectDisposedException) { }
                _cancelled = true;
            }
        }

        // Implement IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_cancelled)
                {
                    _cts?.Cancel();
                }

                _cts?.Dispose();
                // Once this is null, a wait still running reaches _cts?.Cancel() and does nothing.
                _cts = null;
            }
        }
    }
}
