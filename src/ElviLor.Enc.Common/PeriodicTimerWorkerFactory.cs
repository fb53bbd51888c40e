/*
 * Hands out a private worker that runs a callback on a PeriodicTimer until it is cancelled.
 * StartWorker swaps in a new cancellation source under a lock, cancelling any previous run, and
 * starts the loop without awaiting it. StopWorker and Dispose cancel the current source. Each run
 * owns its token, so after a restart the old loop ends at its next wait while the new one runs.
 */
namespace ElviLor.Enc.Common
{
    public static class PeriodicTimerWorkerFactory
    {
        public static IPeriodicTimerWorker Create(string name, Action<Exception>? onError)
        {
            return new PeriodicTimerWorker(name, onError);
        }

        /// <summary>주기마다 작업을 실행하며, 작업이 겹치지 않고 실패해도 다음 주기는 계속됩니다.</summary>
        private sealed class PeriodicTimerWorker : IPeriodicTimerWorker
        {
            private readonly string name;
            private readonly Action<Exception>? onError;
            /// <summary>
            /// Guards the swap so that concurrent Start and Stop calls each cancel exactly the
            /// source they replace.
            /// </summary>
            private readonly object sync = new();
            private CancellationTokenSource? cancellation;

            public PeriodicTimerWorker(string name, Action<Exception>? onError)
            {
                this.name = name;
                this.onError = onError;
            }

            public void StartWorker(TimeSpan period, Func<CancellationToken, Task> work)
            {
                var next = new CancellationTokenSource();
                lock (this.sync)
                {
                    this.cancellation?.Cancel();
                    this.cancellation = next;
                }
                _ = this.RunAsync(period, work, next.Token);
            }

            public void StopWorker()
            {
                lock (this.sync)
                {
                    this.cancellation?.Cancel();
                    this.cancellation = null;
                }
            }

            public void Dispose()
            {
                this.StopWorker();
            }

            private async Task RunAsync(TimeSpan period, Func<CancellationToken, Task> work, CancellationToken token)
            {
                // The first run comes one period after start, not at once, and ticks missed while
                // work is running collapse into a single immediate tick.
                using var timer = new PeriodicTimer(period);
                try
                {
                    while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                    {
                        try
                        {
                            await work(token).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
                        {
                            if (this.onError is null)
                            {
                                System.Diagnostics.Trace.TraceError($"[{this.name}] 주기 작업 실패: {ex}");
                            }
                            else
                            {
                                this.onError(ex);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }
}
