/*
 * Describes a simulation unit to be built: its channel, post-processor, name, input and output
 * types, source ids and period.
 */
namespace ElviLor.Enc.Net
{
    public class SimulationData
    {
        public SimulationData(params int[] fromIds)
        {
            FromIds = fromIds;
        }

        public ChannelType Channel { get; init; } = ChannelType.Unknown;

        public IPostProcessor? PostProcessor { get; init; }
        public string? Name { get; init; }
        public Type? InputType { get; init; }
        public Type? OutputType { get; init; }
        public int[] FromIds { get; init; }

        /// <summary>
        /// Kept as a double; the code does not show its unit.
        /// </summary>
        public double Period { get; init; }
    }
}
