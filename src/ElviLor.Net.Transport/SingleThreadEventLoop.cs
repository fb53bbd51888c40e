/*
 * Runs queued actions in order on one background thread. Execute only adds to a blocking queue.
 * The thread waits up to 100 ms for each entry, runs it, and logs its exceptions instead of
 * rethrowing them. After ShutdownGracefullyAsync, once the quiet period has passed, the thread
 * refuses new adds, drains the queue and completes the returned task.
 */
using System.Collections.Concurrent;

namespace ElviLor.Enc.Net
{
    /// <summary>전용 스레드 하나에서 작업을 순서대로 실행하는 이벤트 루프</summary>
    public sealed class SingleThreadEventLoop : IEventLoop
    {
        private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// The default BlockingCollection is backed by a ConcurrentQueue, so entries run first in,
        /// first out.
        /// </summary>
        private readonly BlockingCollection<(Action<object> Action, object State)> tasks = [];
        private readonly TaskCompletionSource termination = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Thread thread;
        private long shutdownAt;

        public SingleThreadEventLoop()
        {
            this.thread = new Thread(this.Run) { IsBackground = true, Name = nameof(SingleThreadEventLoop) };
            this.thread.Start();
        }

        public bool IsEventLoop => Thread.CurrentThread == this.thread;

        public void Execute(Action<object> action, object state)
        {
            this.tasks.Add((action, state));
        }

        /// <summary>대기 중인 작업과 조용한 기간 안에 들어온 작업을 실행한 뒤 스레드를 끝냅니다.</summary>
        public Task ShutdownGracefullyAsync()
        {
            // Only the first call stores a time, because the exchange writes only while the field
            // is still 0; every call returns the same task.
            Interlocked.CompareExchange(ref this.shutdownAt, Environment.TickCount64, 0);
            return this.termination.Task;
        }

        private void Run()
        {
            while (true)
            {
                if (this.tasks.TryTake(out var task, QuietPeriod))
                {
                    RunTask(task);
                }
                var shutdownAt = Interlocked.Read(ref this.shutdownAt);
                // Example: if shutdown was requested at tick 5000, the loop leaves at the first
                // check at or after 5100, after running any entry it took before then.
                if (shutdownAt != 0 && Environment.TickCount64 - shutdownAt >= QuietPeriod.TotalMilliseconds)
                {
                    break;
                }
            }
            this.tasks.CompleteAdding();
            while (this.tasks.TryTake(out var task))
            {
                RunTask(task);
            }
            this.termination.SetResult();
        }

        private static void RunTask((Action<object> Action, object State) task)
        {
            try
            {
                task.Action(task.State);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"[SingleThreadEventLoop] 작업 실패: {ex}");
            }
        }
    }
}
