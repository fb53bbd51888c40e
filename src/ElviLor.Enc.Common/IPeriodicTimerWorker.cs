/*
 * Contract for starting and stopping repeated asynchronous work at a fixed period.
 */
namespace ElviLor.Enc.Common
{
    public interface IPeriodicTimerWorker : IDisposable
    {
        void StartWorker(TimeSpan period, Func<CancellationToken, Task> work);

        void StopWorker();
    }
}
