/*
 * Runs batches of indexed work on dedicated low-priority background threads and reports the
 * outcome through a single Task. RunQueueAsync pulls items from a caller-supplied source until it
 * returns null, while RunAsync hands out indices 0 to count-1 through a shared atomic counter and
 * can shed workers when a memory check reports over budget. In both, the first exception stops the
 * other workers after their current item, and the last thread to exit completes the task. Workers
 * picks a thread count from configuration or from the processor count.
 */
using System.Threading;

namespace XivAccess.World;

internal static class ArchiveTileBuildPool
{
    /// <summary>
    /// One worker per four processors, within 1 to 8: 16 processors give 4, 2 give 1, 64 give 8.
    /// </summary>
    public static int AutomaticWorkers => Math.Clamp(Environment.ProcessorCount / 4, 1, 8);

    /// <summary>
    /// Zero or negative means automatic; a positive value is capped at the processor count, so 32
    /// on 8 processors gives 8.
    /// </summary>
    public static int Workers(int configured) =>
        configured > 0 ? Math.Clamp(configured, 1, Environment.ProcessorCount) : AutomaticWorkers;

    public static Task RunQueueAsync(string name, int workers, Func<int, int?> next, Action<int, int> work, Action<Exception> failed)
    {
        // At least one thread is started, so the task still completes when workers is zero or
        // negative.
        var count = Math.Max(1, workers);
        // Asynchronous continuations keep awaiting code from running inline on the worker thread
        // that completes the task.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var running = count;
        Exception? failure = null;
        for (var workerIndex = 0; workerIndex < count; workerIndex++)
        {
            var worker = workerIndex;
            new Thread(() =>
            {
                try
                {
                    // Failure is checked only between items, so an item already in progress runs
                    // to its end.
                    while (Volatile.Read(ref failure) == null)
                    {
                        var value = next(worker);
                        if (value == null)
                            break;
                        work(value.Value, worker);
                    }
                }
                catch (Exception ex)
                {
                    // Only the first exception is recorded and passed to failed; later ones are
                    // dropped.
                    if (Interlocked.CompareExchange(ref failure, ex, null) == null)
                        failed(ex);
                }
                finally
                {
                    // The last thread to exit completes the task exactly once, faulted with the
                    // recorded exception if there is one.
                    if (Interlocked.Decrement(ref running) == 0)
                    {
                        var error = Volatile.Read(ref failure);
                        if (error != null)
                            completion.SetException(error);
                        else
                            completion.SetResult();
                    }
                }
            })
            {
                IsBackground = true,
                Priority = ThreadPriority.Lowest,
                Name = $"XivAccess {name} {worker + 1}",
            }.Start();
        }

        return completion.Task;
    }

    public static Task RunAsync(
        string name,
        int count,
        int workers,
        Action<int, int> work,
        Func<bool>? overBudget,
        Action<string>? report,
        CancellationToken cancellation)
    {
        if (count <= 0)
            return Task.CompletedTask;

        // Never more threads than items: count 3 with 8 requested workers starts 3.
        var actualWorkers = Math.Clamp(workers, 1, count);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Starts at -1 so the first Increment hands out index 0.
        var next = -1;
        var running = actualWorkers;
        var narrowed = 0;
        Exception? failure = null;

        for (var workerIndex = 0; workerIndex < actualWorkers; workerIndex++)
        {
            var worker = workerIndex;
            new Thread(() =>
            {
                try
                {
                    while (!cancellation.IsCancellationRequested && Volatile.Read(ref failure) == null)
                    {
                        // Worker 0 never checks the budget, so one thread always keeps claiming
                        // indices until they run out.
                        if (worker > 0 && overBudget?.Invoke() == true)
                        {
                            // The message is reported once per run, however many workers stop.
                            if (Interlocked.Exchange(ref narrowed, 1) == 0)
                                report?.Invoke($"[map build] {name}: the managed heap is over the map memory budget; the batch continues with fewer workers");
                            break;
                        }

                        var index = Interlocked.Increment(ref next);
                        if (index >= count)
                            break;
                        work(index, worker);
                    }
                }
                catch (Exception ex)
                {
                    // No callback here; the exception surfaces only through the returned task.
                    Interlocked.CompareExchange(ref failure, ex, null);
                }
                finally
                {
                    if (Interlocked.Decrement(ref running) == 0)
                    {
                        var error = Volatile.Read(ref failure);
                        // Failure wins over cancellation, and cancellation counts only if some
                        // indices were never claimed, so a cancel after the last index was handed
                        // out still ends in success.
                        if (error != null)
                            completion.SetException(error);
                        else if (cancellation.IsCancellationRequested && Volatile.Read(ref next) + 1 < count)
                            completion.SetCanceled(cancellation);
                        else
                            completion.SetResult();
                    }
                }
            })
            {
                IsBackground = true,
                Priority = ThreadPriority.Lowest,
                Name = $"XivAccess map build {worker + 1}",
            }.Start();
        }

        return completion.Task;
    }
}
