/*
 * Checks that a buffered queue, a periodic worker and the single-thread event loop each keep
 * working past a failing item, tick or action, and how each one behaves at its end.
 */
using ElviLor.Enc.Common;
using ElviLor.Enc.Net;
using System.Collections.Concurrent;

namespace ElviLor.Net.Tests
{
    public class BuildingBlockTests
    {
        [Fact]
        public async Task QueueHandlesInOrderPastFailuresAndDropsWhatIsLeftAfterDispose()
        {
            var handled = new ConcurrentQueue<int>();
            var dropped = new ConcurrentQueue<int>();
            var gate = new TaskCompletionSource();
            var queue = new AsyncBufferedQueue<int> { DropHandler = dropped.Enqueue };
            // Item 1 throws before it is recorded, and item 3 waits on the gate, which fixes where
            // the queue stands at Dispose.
            queue.RegisterHandler(new ActionHandler<int>("test", async item =>
            {
                if (item == 3)
                {
                    await gate.Task;
                }
                handled.Enqueue(item == 1 ? throw new InvalidOperationException() : item);
            }));

            foreach (var item in Enumerable.Range(0, 5))
            {
                queue.Post(item);
            }
            // A count of two means 0 and 2 are done and 3 is blocked, so 4 is still queued when
            // Dispose runs.
            await Poll.Until(() => handled.Count == 2);
            queue.Dispose();
            gate.SetResult();

            // After Dispose, Post refuses new items, the blocked 3 still completes, and the queued
            // 4 goes to DropHandler.
            Assert.False(queue.Post(5));
            await Poll.Until(() => handled.Count == 3);
            Assert.Equal([0, 2, 3], handled);
            Assert.Equal([4], dropped);
        }

        [Fact]
        public async Task WorkerReportsFailingTicksAndGoesOn()
        {
            var errors = new ConcurrentQueue<Exception>();
            var ticks = 0;
            using var worker = PeriodicTimerWorkerFactory.Create("test", errors.Enqueue);

            // Odd tick numbers throw, so failures alternate; four ticks and two reported errors
            // show the worker goes on after each failure.
            worker.StartWorker(TimeSpan.FromMilliseconds(10), _ => Interlocked.Increment(ref ticks) % 2 == 1 ? throw new InvalidOperationException() : Task.CompletedTask);

            await Poll.Until(() => ticks >= 4 && errors.Count >= 2);
        }

        [Fact]
        public async Task EventLoopRunsPastFailuresAndWhatArrivesRightAfterShutdown()
        {
            var loop = new SingleThreadEventLoop();
            var ran = new ConcurrentQueue<bool>();

            loop.Execute(_ => throw new InvalidOperationException(), this);
            var shutdown = loop.ShutdownGracefullyAsync();
            // This is queued after shutdown began but inside the quiet period, so it still runs,
            // on the loop thread.
            loop.Execute(_ => ran.Enqueue(loop.IsEventLoop), this);
            var producer = new Thread(() =>
            {
                // Once the loop stops taking adds, Execute throws InvalidOperationException, which
                // this thread ignores until shutdown completes.
                while (!shutdown.IsCompleted)
                {
                    try
                    {
                        loop.Execute(_ => { }, this);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    Thread.Sleep(10);
                }
            }) { IsBackground = true };
            producer.Start();

            await shutdown.WaitAsync(TimeSpan.FromSeconds(5));
            producer.Join();
            Assert.Equal([true], ran);
            Assert.False(loop.IsEventLoop);
        }
    }
}
