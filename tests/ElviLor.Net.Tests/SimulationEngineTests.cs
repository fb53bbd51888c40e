/*
 * Runs SimulationEngine against the doubles. The tests cover unit sends by domain, periodic
 * sending tied to start and stop, read fan-out, write routing and failures, transport state and
 * removal, and registration and dispose rules. Channels come in through ISimulationEngineInternal
 * and transports through AddTransport. Results are read from the doubles and from the Pubs, Subs
 * and Messages streams; xUnit gives each test a new engine and disposes it afterwards.
 */
using ElviLor.Enc.Net;
using System.Collections.Concurrent;

namespace ElviLor.Net.Tests
{
    public class SimulationEngineTests : IDisposable
    {
        private readonly SimulationEngine engine = new(null!);

        private ISimulationEngineInternal Internal => this.engine;

        public void Dispose() => this.engine.Dispose();

        private ConcurrentQueue<ISimulatedMessage> Collect(IObservable<ISimulatedMessage> messages)
        {
            var collected = new ConcurrentQueue<ISimulatedMessage>();
            messages.Subscribe(collected.Enqueue);
            return collected;
        }

        [Fact]
        public async Task UnitSendsProcessedOutputToEachTargetDomain()
        {
            var first = new FakeTransport();
            var second = new FakeTransport();
            // No input type, int output, and two TCP target domains; DomainTagger adds 1 and tags
            // each domain's copy.
            var unit = new SimulationUnit(null, typeof(int), new SimulationDomain(ChannelType.TCP, 1), new SimulationDomain(ChannelType.TCP, 2)) { PostProcessor = new DomainTagger() };
            this.engine.AddTransport(first, ChannelType.TCP, 1).AddTransport(second, ChannelType.TCP, 2).RegisterUnit(unit);
            var pubs = this.Collect(this.engine.Pubs);

            // The transports are checked right after the await. Pubs is polled instead, and its
            // two messages, one per domain, are sorted before comparing.
            await unit.HandleAsync(41);

            Assert.Equal(["42@1"], first.Sent);
            Assert.Equal(["42@2"], second.Sent);
            await Poll.Until(() => pubs.Count == 2);
            Assert.Equal([1, 2], pubs.Select(message => message.Domain).Order());
        }

        [Fact]
        public async Task PeriodicUnitSendsWhileEngineRuns()
        {
            var transport = new FakeTransport();
            this.engine.AddTransport(transport, ChannelType.TCP, 1)
                .RegisterUnit(new PeriodicSimulationUnit(typeof(string), typeof(int), TimeSpan.FromMilliseconds(20), new SimulationDomain(ChannelType.TCP, 1)));

            this.engine.SimulationStart();
            await Poll.Until(() => transport.Sent.Count >= 3);
            // After stop, 100 ms lets any tick in flight finish; the count must then hold steady
            // for 200 ms more.
            this.engine.SimulationStop();
            await Task.Delay(100);
            var sent = transport.Sent.Count;
            await Task.Delay(200);

            Assert.Equal(sent, transport.Sent.Count);
        }

        [Fact]
        public async Task ReadReachesMonitorRecorderAndSubsAndDropsWhatNoUnitTakes()
        {
            var monitor = new FakeMonitor();
            var recorder = new FakeRecorder(typeof(Counted));
            this.engine.RegisterMonitoring(monitor).RegisterRecorder(recorder)
                .RegisterUnit(new SimulationUnit(typeof(Counted), null, new SimulationDomain(ChannelType.TCP, 1)));
            var subs = this.Collect(this.engine.Subs);
            var sample = new Counted();

            // Only the last read is taken. No unit has string input, and domain 2 and the
            // SimulationFDomain channel miss the unit's TCP domain 1.
            this.engine.Read(ChannelType.TCP, "unregistered type", 1);
            this.engine.Read(ChannelType.TCP, new Counted(), 2);
            this.engine.Read(ChannelType.SimulationFDomain, new Counted(), 1);
            this.engine.Read(ChannelType.TCP, sample, 1);

            // A count back at 1 shows the engine released what it retained; the monitor and
            // recorder got only the taken sample.
            await Poll.Until(() => subs.Count == 1 && sample.Count == 1);
            Assert.Same(sample, subs.Single().Sample);
            Assert.Equal([sample], recorder.Written);
            Assert.Equal([(PubSubType.Subscription, ChannelType.TCP, 1, (object)sample)], monitor.Updates);
        }

        [Fact]
        public async Task WriteRoutesToConnectedChannelThenDomainGroupThenDomainZero()
        {
            var monitor = new FakeMonitor();
            var recorder = new FakeRecorder(typeof(Counted));
            var zero = new FakeChannel(ChannelType.TCP);
            var grouped = new FakeChannel(ChannelType.TCP);
            var otherType = new FakeChannel(ChannelType.SimulationFDomain);
            var closed = new FakeChannel(ChannelType.TCP, new ClosedChannelException());
            var connected = new FakeChannel(ChannelType.TCP);
            this.engine.RegisterMonitoring(monitor).RegisterRecorder(recorder);
            // Domain 0 gets one channel. Domain 1 gets a group of a working TCP channel, a
            // SimulationFDomain channel and one that fails as closed.
            this.Internal.AddChannel(zero, 0);
            foreach (var channel in new[] { grouped, otherType, closed })
            {
                this.Internal.AddChannel(channel, 1);
            }
            Counted[] samples = [new(), new(), new(), new()];

            // Both writes go to the domain 1 group. The other channel type is skipped, and the
            // closed one fails once, without failing the write, and is not tried again.
            await this.engine.WriteAsync(ChannelType.TCP, samples[0], 1);
            await this.engine.WriteAsync(ChannelType.TCP, samples[1], 1);
            // From here on, domain 1 writes go only to its connected channel, not to the group.
            this.Internal.UpdateConnectedDomain(1, connected);
            await this.engine.WriteAsync(ChannelType.TCP, samples[2], 1);
            // Domain 2 has no connected channel and no group, so the write falls back to domain 0.
            await this.engine.WriteAsync(ChannelType.TCP, samples[3], 2);

            Assert.Equal<object>(samples[..2], grouped.Written);
            Assert.Equal([samples[2]], connected.Written);
            Assert.Equal([samples[3]], zero.Written);
            Assert.Empty(otherType.Written);
            Assert.Equal(1, closed.Attempts);
            // Every count ends at 1, even with the failed write; the recorder and monitor see all
            // four writes, in order, as publications.
            Assert.All(samples, sample => Assert.Equal(1, sample.Count));
            Assert.Equal<object>(samples, recorder.Written);
            Assert.All(monitor.Updates, update => Assert.Equal(PubSubType.Publication, update.PubSub));
            Assert.Equal<object>(samples, monitor.Updates.Select(update => update.Sample));
        }

        [Fact]
        public async Task WriteRethrowsFailuresOtherThanClosedAndKeepsThatChannel()
        {
            var failing = new FakeChannel(ChannelType.TCP, new InvalidOperationException());
            var sample = new Counted();
            this.Internal.AddChannel(failing, 1);

            // Any other failure is rethrown wrapped in ChannelGroupException, whose single entry
            // holds the original exception as Value.
            var failure = await Assert.ThrowsAsync<ChannelGroupException>(() => this.engine.WriteAsync(ChannelType.TCP, sample, 1));
            await Assert.ThrowsAsync<ChannelGroupException>(() => this.engine.WriteAsync(ChannelType.TCP, sample, 1));

            Assert.IsType<InvalidOperationException>(Assert.Single(failure).Value);
            // The channel stays in the group, so the second write tries it again, and the count
            // still ends at 1.
            Assert.Equal(2, failing.Attempts);
            Assert.Equal(1, sample.Count);
        }

        [Fact]
        public async Task TransportsThatAreClosedOrRemovedGetNothing()
        {
            var closed = new FakeTransport { IsOpen = false };
            var open = new FakeTransport();
            this.engine.AddTransport(closed, ChannelType.TCP, 1).AddTransport(open, ChannelType.SimulationFDomain, 2)
                .RegisterUnit(new SimulationUnit(typeof(string), null, new SimulationDomain(ChannelType.SimulationFDomain, 2)));
            var subs = this.Collect(this.engine.Subs);

            // Nothing reaches the closed transport, not even after IsOpen turns true, yet it stays
            // in Transports.
            await this.engine.WriteAsync(ChannelType.TCP, "before open", 1);
            closed.IsOpen = true;
            await this.engine.WriteAsync(ChannelType.TCP, "after open", 1);
            // Reading through a transport makes the Subs message carry that transport's channel
            // type.
            this.engine.Read(open, "read", 2);
            await this.engine.WriteAsync(ChannelType.SimulationFDomain, "sent", 2);
            // After removal, the transport gets nothing more and leaves Transports.
            this.engine.RemoveTransport(open, 2);
            await this.engine.WriteAsync(ChannelType.SimulationFDomain, "removed", 2);

            Assert.Empty(closed.Sent);
            Assert.Equal(["sent"], open.Sent);
            Assert.Equal([closed], this.engine.Transports);
            await Poll.Until(() => subs.Count == 1);
            Assert.Equal(ChannelType.SimulationFDomain, subs.Single().Channel);
        }

        [Fact]
        public void RegistrationRules()
        {
            var first = new FakeRecorder(typeof(string));
            var second = new FakeRecorder(typeof(string));
            var owned = new FakeMonitor();
            var lent = new FakeMonitor();
            var unit = new SimulationUnit(typeof(string), typeof(int));

            // A recorder with no Type is rejected.
            Assert.Throws<ArgumentException>(() => this.engine.RegisterRecorder(new FakeRecorder(null)));
            // Only the first recorder for string is kept; the second is not listed, updated or
            // disposed, while the first gets one Update call.
            this.engine.RegisterRecorder(first).RegisterRecorder(second);
            // The first monitor ends up disposed once others are registered after it, while the
            // one registered with false does not.
            this.engine.RegisterMonitoring(owned).RegisterMonitoring(lent, false).RegisterMonitoring(new FakeMonitor());
            this.engine.SimulationStart();
            // A unit registered after start is running at once, and its types show up in PubTypes
            // and SubTypes.
            this.engine.RegisterUnit(unit);

            Assert.Equal((1, 0), (first.Updates, second.Updates));
            Assert.False(second.Disposed);
            Assert.Equal([first], this.engine.RecordingUnits);
            Assert.True(owned.Disposed);
            Assert.False(lent.Disposed);
            Assert.True(unit.IsRunning);
            Assert.Equal([typeof(int)], this.engine.PubTypes);
            Assert.Equal([typeof(string)], this.engine.SubTypes);
        }

        [Fact]
        public void DisposeReleasesWhatTheEngineOwns()
        {
            var unit = new ProbeUnit();
            var recorder = new FakeRecorder(typeof(int));
            var lent = new FakeMonitor();
            var completed = false;
            this.engine.RegisterUnit(unit).RegisterRecorder(recorder).RegisterMonitoring(lent, false).AddTransport(new FakeTransport(), ChannelType.TCP, 1);
            this.engine.Messages.Subscribe(_ => { }, () => completed = true);

            // Dispose disposes units and recorders but not the lent monitor, completes Messages,
            // and empties the unit and transport lists.
            this.engine.Dispose();

            Assert.True(unit.Disposed);
            Assert.True(recorder.Disposed);
            Assert.False(lent.Disposed);
            Assert.True(completed);
            Assert.Empty(this.engine.SimulationUnits);
            Assert.Empty(this.engine.Transports);
        }

        [Fact]
        public async Task UnitRules()
        {
            var unit = new SimulationUnit(null, typeof(int), new SimulationDomain(ChannelType.SimulationFDomain, 5));
            var channel = new FakeChannel(ChannelType.SimulationFDomain);
            this.Internal.AddChannel(channel, 5);
            this.engine.RegisterUnit(unit);

            // An output of the wrong type is rejected, and so is Stream as an output type.
            Assert.Throws<ArgumentException>(() => unit.Output = "text");
            Assert.Throws<ArgumentException>(() => new SimulationUnit(null, typeof(Stream)));
            // While domain 5 has no connected channel, this call writes nothing; once one is set,
            // the value 0 reaches the channel added to domain 5.
            await unit.HandleAsync();
            Assert.Empty(channel.Written);
            this.Internal.UpdateConnectedDomain(5, new FakeChannel(ChannelType.SimulationFDomain));
            await unit.HandleAsync();
            Assert.Equal([0], channel.Written);
        }
    }
}
