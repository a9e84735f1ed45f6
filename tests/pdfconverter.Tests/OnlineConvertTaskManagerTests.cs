/*
 * Tests OnlineConvertTaskManager as a queue with a limit on how many jobs run at once. The tests
 * check that the limit holds, that one failing job leaves the rest running, and that Dispose lets
 * the running job finish, cancels waiting ones and refuses new ones. InterlockedMax tracks the
 * highest number of jobs seen running together.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using pdfconverter.Utils;
using Xunit;

namespace pdfconverter.Tests
{
    public class OnlineConvertTaskManagerTests
    {
        [Fact]
        public async Task NoMoreThanTheLimitRunAtOnce()
        {
            using (var manager = new OnlineConvertTaskManager<int>(2))
            {
                var running = 0;
                var most = 0;
                var tasks = new List<Task<int>>();
                for (var i = 0; i < 6; i++)
                {
                    // A for loop shares one variable across all iterations, so each job copies it
                    // in order to return its own index.
                    var n = i;
                    tasks.Add(manager.Enqueue(async () =>
                    {
                        var now = Interlocked.Increment(ref running);
                        InterlockedMax(ref most, now);
                        await Task.Delay(50);
                        Interlocked.Decrement(ref running);
                        return n;
                    }));
                }

                Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, await Task.WhenAll(tasks));
                // With six 50 ms jobs queued, a maximum of exactly 2 shows the limit was reached
                // and never passed.
                Assert.Equal(2, most);
            }
        }

        [Fact]
        public async Task AFailingJobFaultsOnlyItsOwnTask()
        {
            using (var manager = new OnlineConvertTaskManager<int>(1))
            {
                var failing = manager.Enqueue(() => Task.FromException<int>(new InvalidOperationException("bad")));
                var next = manager.Enqueue(() => Task.FromResult(7));

                await Assert.ThrowsAsync<InvalidOperationException>(() => failing);
                Assert.Equal(7, await next);
            }
        }

        [Fact]
        public async Task DisposeCancelsQueuedJobsAndRefusesNewOnes()
        {
            var manager = new OnlineConvertTaskManager<int>(1);
            // gate keeps the first job running until after Dispose, and started makes Dispose wait
            // until that job has begun, while the second job is still waiting.
            var gate = new TaskCompletionSource<int>();
            var started = new TaskCompletionSource<bool>();
            var first = manager.Enqueue(() =>
            {
                started.TrySetResult(true);
                return gate.Task;
            });
            var queuedRan = false;
            var queued = manager.Enqueue(() =>
            {
                queuedRan = true;
                return Task.FromResult(2);
            });
            await started.Task;

            manager.Dispose();
            gate.SetResult(1);

            Assert.Equal(1, await first);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queued);
            Assert.False(queuedRan);
            // The returned task is discarded, so the ObjectDisposedException must be thrown by
            // Enqueue itself rather than through the task.
            Assert.IsType<ObjectDisposedException>(Record.Exception(() => { manager.Enqueue(() => Task.FromResult(3)); }));
        }

        /// <summary>
        /// Raises target to value unless it already holds as much, retrying only when another
        /// thread changed target between the read and the exchange. With target 1 and value 2 the
        /// first exchange sets 2; with target 2 it stops at once.
        /// </summary>
        private static void InterlockedMax(ref int target, int value)
        {
            int current;
            while (value > (current = Volatile.Read(ref target)) &&
                   Interlocked.CompareExchange(ref target, value, current) != current)
            {
            }
        }
    }
}
