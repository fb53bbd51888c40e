/*
 * Pairs a channel type with a domain number, making one target of a simulation unit.
 */
namespace ElviLor.Enc.Net
{
    public class SimulationDomain : ISimulationDomain
    {
        public SimulationDomain(ChannelType Channel, int Domain)
        {
            this.Channel = Channel;
            this.Domain = Domain;
        }

        public ChannelType  Channel { get; init; }

        public int Domain { get; init; }
    }
}
