/*
 * Contract for a queue that accepts posted items and passes them to registered asynchronous
 * handlers.
 */
namespace ElviLor.Enc.Common
{
    public interface IAsyncBufferedQueue<T> : IDisposable
    {
        bool Post(T item);

        void RegisterHandler(ActionHandler<T> handler);
    }
}
