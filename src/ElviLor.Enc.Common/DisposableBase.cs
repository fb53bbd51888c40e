/*
 * Runs DisposeManagedResources at most once, because Interlocked.Exchange lets only the first
 * Dispose call through even when calls are concurrent. IsDisposed reads true from that moment,
 * before cleanup finishes.
 */
namespace ElviLor.Enc.Common
{
    public abstract class DisposableBase : IDisposable
    {
        private int disposed;

        protected bool IsDisposed => Volatile.Read(ref this.disposed) != 0;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
            {
                return;
            }
            this.DisposeManagedResources();
            GC.SuppressFinalize(this);
        }

        protected virtual void DisposeManagedResources()
        {
        }
    }
}
