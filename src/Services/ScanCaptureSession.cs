/*
 * Runs a timed capture loop and a processing loop side by side for one scan session, joined by a
 * bounded channel. The producer calls the capture delegate on a fixed interval and drops frames
 * when the queue is full rather than blocking, while the consumer processes frames one at a time
 * in order. Stop ends only the capture side, so queued frames still drain. A failure on either
 * side, or the caller's token, cancels both. Each object can run once.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;

namespace RokAccountNotes.Services;

public sealed class ScanCaptureSession : IDisposable
{
    private readonly CancellationTokenSource _stopCapture = new();
    private readonly TimeSpan _interval;
    private readonly int _capacity;
    private int _started;

    public ScanCaptureSession(TimeSpan? interval = null, int capacity = 150)
    {
        _interval = interval ?? TimeSpan.FromMilliseconds(250);
        if (_interval <= TimeSpan.Zero || capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    public void Stop() => _stopCapture.Cancel();

    public async Task RunAsync(Func<byte[]?> capture, Func<byte[], CancellationToken, Task> process,
        IProgress<ScanCaptureProgress>? progress, CancellationToken cancellationToken)
    {
        // The atomic swap lets only the first call proceed, even when two calls race.
        if (Interlocked.Exchange(ref _started, 1) != 0) throw new InvalidOperationException("A capture session can only run once.");
        using var failed = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Capture ends on Stop, on the caller's token or on a failure; processing watches only
        // failed, so after Stop it keeps draining the queue.
        using var captureStop = CancellationTokenSource.CreateLinkedTokenSource(failed.Token, _stopCapture.Token);
        var queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(_capacity)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });
        int captured = 0, processed = 0, skipped = 0;
        var producer = Task.Run(async () =>
        {
            Exception? error = null;
            // Ending by cancellation is a normal exit; the finally always completes the writer and
            // passes any capture error on to the reader.
            try
            {
                while (!captureStop.IsCancellationRequested)
                {
                    long started = Stopwatch.GetTimestamp();
                    byte[]? image = capture();
                    if (image is not null)
                    {
                        // TryWrite never waits, so a frame that finds the queue full is counted as
                        // skipped and the capture cadence is kept.
                        if (queue.Writer.TryWrite(image)) Interlocked.Increment(ref captured);
                        else Interlocked.Increment(ref skipped);
                    }
                    progress?.Report(new ScanCaptureProgress(
                        Volatile.Read(ref captured),
                        Volatile.Read(ref processed),
                        Volatile.Read(ref skipped),
                        image is null,
                        _stopCapture.IsCancellationRequested,
                        queue.Reader.Count));
                    // Capture time is subtracted so that captures start one interval apart: with a
                    // 250 ms interval and a 90 ms capture the loop waits 160 ms, and after a 300
                    // ms capture it does not wait.
                    TimeSpan delay = _interval - Stopwatch.GetElapsedTime(started);
                    if (delay > TimeSpan.Zero) await Task.Delay(delay, captureStop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (captureStop.IsCancellationRequested) { }
            catch (Exception ex)
            {
                error = ex;
                failed.Cancel();
                throw;
            }
            finally { queue.Writer.TryComplete(error); }
        }, CancellationToken.None);

        var consumer = Task.Run(async () =>
        {
            try
            {
                await foreach (var image in queue.Reader.ReadAllAsync(failed.Token).ConfigureAwait(false))
                {
                    await process(image, failed.Token).ConfigureAwait(false);
                    Interlocked.Increment(ref processed);
                    progress?.Report(new ScanCaptureProgress(
                        Volatile.Read(ref captured),
                        Volatile.Read(ref processed),
                        Volatile.Read(ref skipped),
                        false,
                        _stopCapture.IsCancellationRequested,
                        queue.Reader.Count));
                }
            }
            catch
            {
                // A processing failure cancels the shared token, which also halts capture.
                failed.Cancel();
                throw;
            }
        }, CancellationToken.None);

        try { await Task.WhenAll(producer, consumer).ConfigureAwait(false); }
        catch
        {
            // The first real error from either loop is preferred over cancellation exceptions and
            // rethrown with its original stack; if there is none, the original exception
            // propagates.
            Exception? failure = new[] { producer, consumer }.Where(t => t.IsFaulted)
                .SelectMany(t => t.Exception!.Flatten().InnerExceptions)
                .FirstOrDefault(e => e is not OperationCanceledException);
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            throw;
        }
        // Sent only after both loops finish normally, and reports an empty queue.
        progress?.Report(new ScanCaptureProgress(captured, processed, skipped, false, true, 0));
    }

    public void Dispose() => _stopCapture.Dispose();
}
