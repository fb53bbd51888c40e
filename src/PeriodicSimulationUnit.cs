/*
 * Turns a simulation unit into one the engine can be asked to handle over and over. When an output
 * type is given, the constructor makes a worker, labelled with the input and output type names and
 * the target domains. SimulationStart hands the Period and DoTask to that worker, and
 * SimulationStop stops it. Each DoTask call asks the bound engine to handle this unit with no
 * sample and domain 0. Both calls are skipped when Period is zero or there is no output type.
 */
using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net
{
    public class PeriodicSimulationUnit : SimulationUnit
    {
        private readonly TimeSpan period;
        private readonly IPeriodicTimerWorker? worker;
        public TimeSpan Period { get => period; }

        public PeriodicSimulationUnit(Type inputType, Type? outputType, TimeSpan period, params ISimulationDomain[] targetDomains) : base(inputType, outputType, targetDomains)
        {
            this.period = period;
            if(OutputType is not null)
            {
                // Builds a label such as "[channel](domain)" for each target, joined by commas,
                // for the worker's name.
                string strDomains = string.Join(",", targetDomains.Select(v => $"[{v.Channel}]({v.Domain})"));
                // Without an output type no worker is created, so worker stays null and the start,
                // stop and dispose calls do nothing.
                this.worker = PeriodicTimerWorkerFactory.Create($"{inputType?.Name ?? string.Empty} => {outputType?.Name ?? string.Empty} ({strDomains})", null);
            }
        }

        private async Task DoTask(CancellationToken token)
        {
            if(Engine is null || token.IsCancellationRequested)
            {
                return;
            }
            // Uses the channel of the last target domain, or Unknown when there are no targets.
            var channel = TargetDomains.IsEmpty ? ChannelType.Unknown : TargetDomains[^1].Channel;
            // Passes a null sample and domain 0, so the engine handles this unit as a broadcast
            // with no new input.
            await Engine.HandleAsync(channel, null, 0, this).ConfigureAwait(false);
        }

        public override void SimulationStart()
        {
            // The worker is started before the base class sets IsRunning.
            if(Period != TimeSpan.Zero && OutputType is not null)
            {
                worker?.StartWorker(Period, DoTask);
            }
            base.SimulationStart();
        }

        public override void SimulationStop()
        {
            if (Period != TimeSpan.Zero && OutputType is not null)
            {
                worker?.StopWorker();
            }
            base.SimulationStop();
        }

        protected override void DisposeManagedResources()
        {
            // Disposes the worker before the base class releases its own resources.
            this.worker?.Dispose();
            base.DisposeManagedResources();
        }
    }
}
