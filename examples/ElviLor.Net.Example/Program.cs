/*
 * Builds a simulation engine from console implementations and drives it from command-line
 * arguments. A transport, a monitor, a recorder and two units all share channel TCP and domain 1.
 * Every engine message is printed through a subscription, and each numeric argument is passed to
 * the engine as a reading. The program then pauses, stops and disposes the engine. The console
 * classes below only print what they receive, and Counter returns its integer input plus one.
 */
using ElviLor.Enc.Net;
using ElviLor.Net.Example;
using System.Globalization;

var engine = new SimulationEngine(null!);
engine.AddTransport(new ConsoleTransport(), ChannelType.TCP, 1)
    .RegisterMonitoring(new ConsoleMonitor())
    .RegisterRecorder(new ConsoleRecorder(typeof(double)))
    .RegisterUnit(new PeriodicSimulationUnit(null!, typeof(int), TimeSpan.FromMilliseconds(250), new SimulationDomain(ChannelType.TCP, 1)) { PostProcessor = new Counter() })
    .RegisterUnit(new SimulationUnit(typeof(double), null, new SimulationDomain(ChannelType.TCP, 1)));
// A using declaration in top-level code lasts until the program's statements end, so the
// subscription is disposed only after engine.Dispose() below.
using var subscription = engine.Messages.Subscribe(message => Console.WriteLine($"message: {message.PubSub} [{message.Channel}]({message.Domain}) {message.Sample}"));

engine.SimulationStart();
foreach (var argument in args)
{
    // Invariant culture with NumberStyles.Float makes parsing independent of the machine's locale:
    // "1.5" and "2e3" (2000) are read, while "1,5" and "1,000" are skipped.
    if (double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out var reading))
    {
        engine.Read(ChannelType.TCP, reading, 1);
    }
    else
    {
        Console.WriteLine($"skipped: '{argument}' is not a number");
    }
}
// One second between start and stop spans four of the 250 ms periods given to the periodic unit.
await Task.Delay(TimeSpan.FromSeconds(1));
engine.SimulationStop();
engine.Dispose();

namespace ElviLor.Net.Example
{
    /// <summary>
    /// It reports no channel of its own and is always open, so a TransportChannelAdapter around it
    /// accepts registration and every write.
    /// </summary>
    internal sealed class ConsoleTransport : ITransport
    {
        public IChannel? Channel => null;
        public ChannelType TransportChannelType => ChannelType.TCP;
        public bool IsOpen => true;

        public Task SendAsync(object message)
        {
            Console.WriteLine($"transport: sent {message}");
            return Task.CompletedTask;
        }
    }

    internal sealed class ConsoleMonitor : IMonitoringUnit
    {
        public void Update(PubSubType pubSub, DateTimeOffset timeStamp, ChannelType channel, int domain, object sample) => Console.WriteLine($"monitor: {pubSub} [{channel}]({domain}) {sample}");
        public void Dispose() => Console.WriteLine("monitor: disposed");
    }

    /// <summary>
    /// Type reports the primary-constructor argument, here typeof(double).
    /// </summary>
    internal sealed class ConsoleRecorder(Type type) : IRecordingUnit
    {
        public Type? Type => type;
        public void Update() => Console.WriteLine($"recorder: recording {type.Name}");
        public void Dispose() => Console.WriteLine("recorder: disposed");

        public Task WriteAsync(object sample)
        {
            Console.WriteLine($"recorder: {sample}");
            return Task.CompletedTask;
        }
    }

    /// <summary>출력을 하나씩 세어 올립니다.</summary>
    internal sealed class Counter : IPostProcessor
    {
        /// <summary>
        /// The cast requires a boxed int, and any other sample type throws InvalidCastException;
        /// for example, 4 becomes 5.
        /// </summary>
        public object? Handle(object value, int domain) => (int)value + 1;
    }
}
