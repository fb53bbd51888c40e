/*
 * Contract for a set of channels that can be written together, filtered by a matcher.
 */
namespace ElviLor.Enc.Net
{
    public interface IChannelGroup : IEnumerable<IChannel>
    {
        bool Add(IChannel channel);

        bool Remove(IChannel channel);

        Task WriteAndFlushAsync(object message, IChannelMatcher matcher);
    }
}
