/*
 * Decides which channels a group write includes.
 */
namespace ElviLor.Enc.Net
{
    public interface IChannelMatcher
    {
        bool Matches(IChannel channel);
    }
}
