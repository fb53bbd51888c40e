/*
 * Writes samples asynchronously, and Type names the sample type, as ConsoleRecorder shows.
 */
namespace ElviLor.Enc.Net
{
    public interface IRecordingUnit : IDisposable
    {
        Type? Type { get; }

        void Update();

        Task WriteAsync(object sample);
    }
}
