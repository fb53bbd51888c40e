/*
 * Buffers items in an unbounded channel and feeds them to reading loops started by
 * RegisterHandler. Dispose sets the disposed flag, completes the writer and passes leftover items
 * to DropHandler, either directly or through a loop that reads them after the flag is set.
 */
using System.Threading.Channels;

namespace ElviLor.Enc.Common
{
    /// <summary>게시 순서대로 한 번에 하나씩 처리기에 넘기며, 해제 후 남은 항목은 DropHandler로 보냅니다.</summary>
    public sealed class AsyncBufferedQueue<T> : IAsyncBufferedQueue<T>
    {
        private readonly Channel<T> items = Channel.CreateUnbounded<T>();
        private volatile bool disposed;

        public Action<T>? DropHandler { get; init; }

        public bool Post(T item)
        {
            // Returns false once Dispose has completed the writer, so nothing more is buffered.
            return this.items.Writer.TryWrite(item);
        }

        public void RegisterHandler(ActionHandler<T> handler)
        {
            // Each call starts another loop on the same channel, so with two handlers each item
            // reaches only one of them.
            _ = Task.Run(() => this.RunAsync(handler));
        }

        private async Task RunAsync(ActionHandler<T> handler)
        {
            await foreach (var item in this.items.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // Dispose and a loop may both be draining, so items read after disposal are
                // dropped instead of handled.
                if (this.disposed)
                {
                    this.DropHandler?.Invoke(item);
                    continue;
                }
                try
                {
                    await handler.HandleAsync(item).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"[{handler.Name}] 처리 실패: {ex}");
                }
            }
        }

        public void Dispose()
        {
            this.disposed = true;
            this.items.Writer.TryComplete();
            while (this.items.Reader.TryRead(out var item))
            {
                this.DropHandler?.Invoke(item);
            }
        }
    }
}
