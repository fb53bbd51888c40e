/*
 * A channel type paired with a domain number that a unit targets.
 */
namespace ElviLor.Enc.Net
{
    public interface ISimulationDomain
    {
        ChannelType Channel { get; }

        int Domain { get; }
    }
}
