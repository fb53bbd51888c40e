/*
 * Lets channel code attach or detach channels and channel groups per domain, and set or clear a
 * domain's connected channel; the add and remove calls return an ISimulationEngine.
 */
namespace ElviLor.Enc.Net
{
    /// <summary>엔진 밖의 채널 코드가 채널과 연결 도메인을 엔진에 붙이는 통로입니다.</summary>
    public interface ISimulationEngineInternal
    {
        bool IsDisposed { get; }

        ISimulationEngine AddChannelGroup(IChannelGroup group, int domain);

        ISimulationEngine RemoveChannelGroup(IChannelGroup group, int domain);

        ISimulationEngine AddChannel(IChannel channel, int domain);

        ISimulationEngine RemoveChannel(IChannel channel, int domain);

        void UpdateConnectedDomain(int domain, IChannel channel);

        void RemoveConnectedDomain(IChannel channel);
    }
}
