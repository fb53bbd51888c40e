/*
 * Input and output types a unit declares; either one may be null.
 */
namespace ElviLor.Enc.Net
{
    public interface ISimulationUnitMetadata
    {
        Type? InputType { get; }

        Type? OutputType { get; }
    }
}
