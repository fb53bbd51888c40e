/*
 * Unit contract: bound to an engine, started and stopped with it, aimed at the listed domains, and
 * handling samples whose domain defaults to 0.
 */
using System.Collections.Immutable;

namespace ElviLor.Enc.Net
{
    public interface ISimulationUnit : ISimulationUnitMetadata, IDisposable
    {
        ImmutableList<ISimulationDomain> TargetDomains { get; }

        void Bind(ISimulationEngine engine);

        void SimulationStart();

        void SimulationStop();

        Task HandleAsync(object? sample = null, int domain = 0);
    }
}
