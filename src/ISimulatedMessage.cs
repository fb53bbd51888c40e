/*
 * One sample as seen by the engine, with its domain, time, unit, optional recorder, channel and
 * publication or subscription direction.
 */
namespace ElviLor.Enc.Net
{
    public interface ISimulatedMessage
    {
        object Sample { get; }

        int Domain { get; }

        DateTimeOffset TimeStamp { get; }

        ISimulationUnit SimulationUnit { get; }

        IRecordingUnit? RecordingUnit { get; }

        ChannelType Channel { get; }

        PubSubType PubSub { get; }
    }
}
