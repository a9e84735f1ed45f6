/*
 * Runs queued asynchronous jobs with at most a fixed number running at once, giving each caller a
 * task that completes with its own job's result, fault or cancellation. Enqueue puts a job on the
 * shared queue and starts a worker loop if fewer workers exist than the limit. Each worker takes
 * jobs until it finds the queue empty, then exits. The worker count is guarded by _workerLock.
 * Once Dispose has run and no workers remain, queued jobs are cancelled and the semaphore and
 * token source are freed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace pdfconverter.Utils
{
    sealed class OnlineConvertTaskManager<T> : IDisposable
    {
        readonly ConcurrentQueue<TaskItem> _queue = new ConcurrentQueue<TaskItem>();
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly int _maxDegreeOfParallelism;
        readonly SemaphoreSlim _semaphore;
        int _activeWorkers;
        volatile bool _disposed;
        readonly object _workerLock = new object();

        public OnlineConvertTaskManager(int maxDegreeOfParallelism)
        {
            // Zero or a negative value would leave no worker slots, so no job would ever run.
            if (maxDegreeOfParallelism <= 0) throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
            _maxDegreeOfParallelism = maxDegreeOfParallelism;
            _semaphore = new SemaphoreSlim(maxDegreeOfParallelism, maxDegreeOfParallelism);
        }

        public Task<T> Enqueue(Func<Task<T>> func)
        {
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
            if (func == null) throw new ArgumentNullException(nameof(func));
            var item = new TaskItem(func);
            _queue.Enqueue(item);
            // Called after the enqueue so a new worker can see the item; if every slot is taken, a
            // running worker picks it up on a later pass.
            EnsureWorker();
            return item.TaskSource.Task;
        }

        /// <summary>
        /// 按需启动工作线程，最多不超过设定的并发槽数
        /// </summary>
        void EnsureWorker()
        {
            lock (_workerLock)
            {
                // With a limit of 2 and two workers alive, a third Enqueue starts nothing and the
                // job waits in the queue.
                if (_activeWorkers < _maxDegreeOfParallelism)
                {
                    _activeWorkers++;
                    _ = Task.Run(ProcessLoopAsync);
                }
            }
        }

        async Task ProcessLoopAsync()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        // Dispose cancels this token, which ends the loop before it takes more
                        // jobs.
                        await _semaphore.WaitAsync(_cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (ObjectDisposedException) { break; }

                    try
                    {
                        if (_disposed) break;
                        // An empty queue ends this worker; the exit block restarts one if a job
                        // slipped in after this check.
                        if (!_queue.TryDequeue(out var item)) break;

                        try
                        {
                            // Any exception from the job, including a faulted task, goes to the
                            // caller's task instead of ending the worker.
                            var result = await item.Function().ConfigureAwait(false);
                            item.TaskSource.TrySetResult(result);
                        }
                        catch (Exception ex)
                        {
                            item.TaskSource.TrySetException(ex);
                        }
                    }
                    finally
                    {
                        // The semaphore may already be disposed by the time a running job
                        // finishes.
                        try { _semaphore.Release(); }
                        catch (ObjectDisposedException) { }
                    }
                }
            }
            finally
            {
                bool doCleanup;
                lock (_workerLock)
                {
                    _activeWorkers--;
                    // Cleanup falls to this worker only if it is the last one and Dispose has
                    // already run.
                    doCleanup = _activeWorkers == 0 && _disposed;
                }

                // 退出前检查队列：替换式异常退出可能留下未处理任务
                if (!_queue.IsEmpty && !_disposed)
                    EnsureWorker();
                else if (doCleanup)
                {
                    while (_queue.TryDequeue(out var leftover))
                        leftover.TaskSource.TrySetCanceled();
                    _semaphore.Dispose();
                    _cts.Dispose();
                }
            }
        }

        public void Dispose()
        {
            // The flag and the cancel share the lock with the exiting workers, so none of them
            // frees the token source before it is cancelled, and a second Dispose returns here.
            lock (_workerLock)
            {
                if (_disposed) return;
                _disposed = true;
                _cts.Cancel();
            }
            // Jobs not yet started are cancelled; jobs already running finish and set their own
            // results.
            while (_queue.TryDequeue(out var item))
                item.TaskSource.TrySetCanceled();
            lock (_workerLock)
            {
                // If workers are still running, the last one to exit does this cleanup instead.
                if (_activeWorkers == 0)
                {
                    _semaphore.Dispose();
                    _cts.Dispose();
                }
            }
        }

        sealed class TaskItem
        {
            public TaskItem(Func<Task<T>> func)
            {
                Function = func;
                // Without this option, a caller's await continuation could run inline on the
                // worker thread and hold up its next job.
                TaskSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public Func<Task<T>> Function { get; }
            public TaskCompletionSource<T> TaskSource { get; }
        }
    }
}
