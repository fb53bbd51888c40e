/*
 * Holds one simulated sample together with its domain number, time stamp, source unit, channel and
 * publish or subscribe kind. All properties are init-only. RecordingUnit is not set by the
 * constructor, so it stays null unless an object initializer sets it.
 */
namespace ElviLor.Enc.Net
{
    public class SimulatedMessage : ISimulatedMessage
    {
        public SimulatedMessage(object sample, int domain, DateTimeOffset timeStamp, ISimulationUnit simulationUnit, ChannelType channel, PubSubType pubSub)
        {
            Sample = sample;
            Domain = domain;
            TimeStamp = timeStamp;
            SimulationUnit = simulationUnit;
            Channel = channel;
            PubSub = pubSub;
        }

        public object Sample { get; init; }

        public int Domain { get; init; }

        public DateTimeOffset TimeStamp { get; init; }

        public ISimulationUnit SimulationUnit { get; init; }

        public IRecordingUnit? RecordingUnit { get; init; }

        public ChannelType Channel { get; init; }

        public PubSubType PubSub { get; init; }
    }
}
