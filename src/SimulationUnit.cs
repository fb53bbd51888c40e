/*
 * A unit that simulates output and sends it to target domains through the engine it is bound to.
 * The constructor creates a default Output instance from OutputType. HandleAsync runs Simulate on
 * the incoming sample, or on the current Output, and stores the result. It then writes and updates
 * the result through the engine, either to every target domain or to one given domain. Until Bind
 * is called, the write and update calls only return completed tasks. IsConnectedDomain filters out
 * domains whose SimulationFDomain channel the engine reports as not connected.
 */
using ElviLor.Enc.Common;
using System.Collections.Immutable;

namespace ElviLor.Enc.Net
{
    public class SimulationUnit : DisposableBase, ISimulationUnit
    {
        private object? output;

        public Type? InputType { get; }
        public Type? OutputType { get; }
        public ImmutableList<ISimulationDomain> TargetDomains { get; }
        public ISimulationEngine? Engine { get; private set; }
        /// <summary>
        /// Computed again on each read, with duplicate channels removed.
        /// </summary>
        public ImmutableList<ChannelType> ChannelTypes => TargetDomains.Select(domain => domain.Channel).Distinct().ToImmutableList();
        public string? UnitName { get; init; }
        public object? Output
        {
            get => output;
            set
            {
                // A null value is ignored, so once Output is set it cannot be cleared through this
                // setter.
                if (value == null)
                {
                    return;
                }
                // When OutputType is null, the check gives null instead of false, so any value is
                // accepted.
                if (OutputType?.IsInstanceOfType(value) == false)
                {
                    throw new ArgumentException($"Output must be assignable to {OutputType}. Actual: {value.GetType()}.", nameof(value));
                }
                output = value;
            }
        }
        public IPostProcessor? PostProcessor { get; set; }
        public bool SimulationOn { get; set; }
        public bool IsRunning { get; private set; }


        public SimulationUnit(Type? inputType, Type? outputType, params ISimulationDomain[] targetDomains)
        {
            InputType = inputType;
            OutputType = outputType;
            TargetDomains = targetDomains.ToImmutableList();
            SimulationOn = true;
            if (OutputType is not null)
            {
                // Value types always pass, since Activator can create them without a declared
                // constructor.
                if (OutputType.IsAbstract || (!OutputType.IsValueType && OutputType.GetConstructor(Type.EmptyTypes) is null))
                {
                    throw new ArgumentException($"Output type {OutputType} must be a concrete type with a parameterless constructor.", nameof(outputType));
                }
                this.Output = Activator.CreateInstance(OutputType);
            }
        }

        public virtual void Bind(ISimulationEngine engine)
        {
            this.Engine = engine;
        }

        public virtual void SimulationStart()
        {
            this.IsRunning = true;
        }

        public virtual void SimulationStop()
        {
            this.IsRunning = false;
        }

        /// <summary>
        /// Returns true without asking the engine when there are no targets, or when the engine is
        /// unbound or UseConnectedDomain is off.
        /// </summary>
        public bool IsConnectedDomain(int domain)
        {
            if (TargetDomains.IsEmpty)
            {
                return true;
            }
            if (Engine?.UseConnectedDomain != true)
            {
                return true;
            }
            // Domain 0 counts as connected if any target is on another channel, or is a
            // SimulationFDomain the engine reports as connected.
            if (domain == 0)
            {
                return TargetDomains.Any(v => v.Channel != ChannelType.SimulationFDomain || Engine.IsConnectedDomain(v.Domain));
            }
            var target = TargetDomains.Find(v => v.Domain == domain);
            // A domain not among the targets takes the channel of the last target. For example,
            // with targets [(SimulationFDomain, 3)] and domain 5, the engine is asked about domain
            // 5.
            var channel = target?.Channel ?? TargetDomains[^1].Channel;
            return channel != ChannelType.SimulationFDomain || Engine.IsConnectedDomain(domain);
        }

        public async Task HandleAsync(object? sample = null, int domain = 0)
        {
            if(!SimulationOn || !IsConnectedDomain(domain))
            {
                return;
            }
            // If Simulate returns null, the setter keeps the previous Output, so currentSample is
            // that earlier value.
            this.Output = Simulate(sample ?? Output, domain);
            var currentSample = this.Output;
            if(domain == 0)
            {
                // With no targets, the sample is written and updated once with channel Unknown and
                // domain 0.
                if (TargetDomains.IsEmpty)
                {
                    await WriteAsync(currentSample).ConfigureAwait(false);
                    await UpdateAsync(currentSample).ConfigureAwait(false);
                    return;
                }

                foreach (var destination in TargetDomains)
                {
                    // A type-aware post-processor gives a per-domain copy of Output for each
                    // destination. Without one, every destination gets the same sample.
                    if(PostProcessor is IPostProcessorWithTypeUtil converter)
                    {
                        currentSample = converter.SetDomain(this.Output, destination.Domain);
                    }
                    // For each destination, the write is awaited before the update.
                    await WriteAsync(currentSample, destination.Channel, destination.Domain).ConfigureAwait(false);
                    await UpdateAsync(currentSample, destination.Channel, destination.Domain).ConfigureAwait(false);
                }
            }
            else
            {
                var target = TargetDomains.Find(v => v.Domain == domain);
                // Falls back to the last target's channel, or to None when there are no targets.
                var channel = target?.Channel ?? (TargetDomains.IsEmpty ? ChannelType.None : TargetDomains[^1].Channel);
                await WriteAsync(currentSample, channel, domain).ConfigureAwait(false);
                await UpdateAsync(currentSample, channel, domain).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Without a post-processor, an Output that is already set is returned unchanged, and the
        /// value is kept only when Output is null.
        /// </summary>
        protected virtual object? Simulate(object? value = null, int domain = 0)
        {
            if(value is null)
            {
                return Output;
            }
            if(PostProcessor is not null)
            {
                return PostProcessor.Handle(value, domain);
            }
            return Output ??= value;
        }

        public Task WriteAsync(ChannelType channel = ChannelType.Unknown, int domain = 0)
        {
            return WriteAsync(Output, channel, domain);
        }

        public Task WriteAsync(object? sample, ChannelType channel = ChannelType.Unknown, int domain = 0)
        {
            // Returns a completed task when no engine is bound, so callers can always await.
            return Engine?.WriteAsync(channel, sample, domain, this) ?? Task.CompletedTask;
        }

        public Task UpdateAsync(ChannelType channel = ChannelType.Unknown, int domain = 0)
        {
            // Sends the current Output, unlike the overload below, which sends the given sample.
            return Engine?.UpdateAsync(channel, Output, domain, this) ?? Task.CompletedTask;
        }

        public Task UpdateAsync(object? sample, ChannelType channel = ChannelType.Unknown, int domain = 0)
        {
            return Engine?.UpdateAsync(channel, sample, domain, this) ?? Task.CompletedTask;
        }
    }
}
