/*
 * Receives each observed sample together with its direction, time, channel and domain.
 */
namespace ElviLor.Enc.Net
{
    public interface IMonitoringUnit : IDisposable
    {
        void Update(PubSubType pubSub, DateTimeOffset timeStamp, ChannelType channel, int domain, object sample);
    }
}
