/*
 * Detects stalls on the given dispatcher by ticking a timer there every 500 ms at Send priority
 * and timing the real gap between ticks. Gaps over 2.5 seconds are logged, and Dispose stops the
 * timer.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace RokAccountNotes.Services;

// [RUNTIME] Logs dispatcher stalls.
internal sealed partial class UiResponsivenessMonitor : IDisposable
{
    private readonly Stopwatch _elapsed;
    private readonly DispatcherTimer _timer;

    public UiResponsivenessMonitor(Dispatcher dispatcher, ILogService log)
    {
        _elapsed = Stopwatch.StartNew();
        _timer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(500),
            DispatcherPriority.Send,
            (_, _) =>
            {
                var interval = _elapsed.Elapsed;
                // Restarting on each tick makes every reading the gap since the previous tick, so
                // a tick arriving 3.1 s late logs "3.1 seconds".
                _elapsed.Restart();
                if (interval > TimeSpan.FromSeconds(2.5))
                {
                    // Running the log call on the thread pool keeps it off the dispatcher thread
                    // being measured.
                    _ = Task.Run(() => log.Info(
                        $"UI dispatcher delay: {interval.TotalSeconds:F1} seconds (may also include system sleep)."));
                }
            },
            dispatcher);
        _timer.Start();
    }

    public void Dispose() => _timer.Stop();
}
