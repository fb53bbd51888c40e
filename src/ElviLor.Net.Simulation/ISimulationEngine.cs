/*
 * Contract for an engine that collects units, recorders, transports and a monitor, with each
 * registration returning the engine so calls chain as in the example program. Samples move through
 * Read, WriteAsync, HandleAsync and UpdateAsync, each offered once by channel type and once by
 * transport, with domain defaulting to 0. Observers receive messages through Messages, Pubs and
 * Subs, and the registered parts are exposed as immutable lists.
 */
using System.Collections.Immutable;

namespace ElviLor.Enc.Net
{
    public interface ISimulationEngine : IDisposable
    {
        bool UseConnectedDomain { get; set; }

        bool IsRunning { get; }

        IMonitoringUnit? MonitoringUnit { get; }

        IObservable<ISimulatedMessage> Messages { get; }

        IObservable<ISimulatedMessage> Pubs { get; }

        IObservable<ISimulatedMessage> Subs { get; }

        ImmutableList<Type> PubTypes { get; }

        ImmutableList<Type> SubTypes { get; }

        ImmutableList<ISimulationUnit> SimulationUnits { get; }

        ImmutableList<IRecordingUnit> RecordingUnits { get; }

        ImmutableList<ITransport> Transports { get; }

        ISimulationEngine RegisterMonitoring(IMonitoringUnit unit, bool transferOwnership = true);

        ISimulationEngine RegisterUnit(ISimulationUnit unit);

        ISimulationEngine RegisterRecorder(IRecordingUnit unit);

        ISimulationEngine AddTransport(ITransport transport, ChannelType channelType, int domain = 0);

        ISimulationEngine RemoveTransport(ITransport transport, int domain = 0);

        bool IsConnectedDomain(int domain);

        void SimulationStart();

        void SimulationStop();

        /// <summary>
        /// Both Read overloads return void, so callers cannot await the processing of a reading.
        /// </summary>
        void Read(ChannelType channel, object? sample = null, int domain = 0);

        void Read(ITransport transport, object? sample = null, int domain = 0);

        Task WriteAsync(ChannelType channel, object? sample, int domain, ISimulationUnit? simulationUnit = null);

        Task WriteAsync(ITransport transport, object? sample, int domain, ISimulationUnit? simulationUnit = null);

        Task HandleAsync(ChannelType channel, object? sample = null, int domain = 0, ISimulationUnit? simulationUnit = null);

        Task HandleAsync(ITransport transport, object? sample = null, int domain = 0, ISimulationUnit? simulationUnit = null);

        Task UpdateAsync(ChannelType channel, object? sample, int domain, ISimulationUnit? simulationUnit = null);

        Task UpdateAsync(ITransport transport, object? sample, int domain, ISimulationUnit? simulationUnit = null);
    }
}
