/*
 * Bit flags for channel kinds; Unknown is 3, with both defined bits set.
 */
namespace ElviLor.Enc.Net
{
    [Flags]
    public enum ChannelType
    {
        None = 0,
        TCP = 1,
        SimulationFDomain = 2,
        Unknown = TCP | SimulationFDomain,
    }
}
