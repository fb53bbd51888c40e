/*
 * In-memory doubles for the engine tests queue what they are sent or written, so tests can assert
 * on contents and order. There is also a reference-counted sample and a polling wait.
 */
using ElviLor.Enc.Common;
using ElviLor.Enc.Net;
using System.Collections.Concurrent;

namespace ElviLor.Net.Tests
{
    internal sealed class FakeTransport : ITransport
    {
        public ConcurrentQueue<object> Sent { get; } = new();
        public bool IsOpen { get; set; } = true;
        /// <summary>
        /// Null makes the engine build its own channel adapter for this transport.
        /// </summary>
        public IChannel? Channel => null;
        public ChannelType TransportChannelType => ChannelType.TCP;

        public Task SendAsync(object message)
        {
            this.Sent.Enqueue(message);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A non-null failure makes every write fail without queuing or releasing the message, as
    /// IChannel requires of a failed write; Attempts counts every call.
    /// </summary>
    internal sealed class FakeChannel(ChannelType channelType, Exception? failure = null) : IChannel
    {
        public ConcurrentQueue<object> Written { get; } = new();
        public int Attempts;
        public ChannelType ChannelType { get; set; } = channelType;
        public bool Registered => true;
        public IEventLoop? EventLoop => null;
        public ITransport? Transport { get; set; }
        public Task RegisterAsync(IEventLoop eventLoop) => Task.CompletedTask;
        public Task DeregisterAsync() => Task.CompletedTask;

        public Task WriteAndFlushAsync(object message)
        {
            Interlocked.Increment(ref this.Attempts);
            if (failure is not null)
            {
                return Task.FromException(failure);
            }
            this.Written.Enqueue(message);
            (message as IReferenceCounted)?.Release();
            return Task.CompletedTask;
        }
    }

    internal sealed class FakeRecorder(Type? type) : IRecordingUnit
    {
        public ConcurrentQueue<object> Written { get; } = new();
        public int Updates;
        public bool Disposed;
        public Type? Type => type;
        public void Update() => this.Updates++;
        public void Dispose() => this.Disposed = true;

        public Task WriteAsync(object sample)
        {
            this.Written.Enqueue(sample);
            return Task.CompletedTask;
        }
    }

    internal sealed class FakeMonitor : IMonitoringUnit
    {
        /// <summary>
        /// The timestamp is left out so tests can compare updates by value.
        /// </summary>
        public ConcurrentQueue<(PubSubType PubSub, ChannelType Channel, int Domain, object Sample)> Updates { get; } = new();
        public bool Disposed;
        public void Dispose() => this.Disposed = true;
        public void Update(PubSubType pubSub, DateTimeOffset timeStamp, ChannelType channel, int domain, object sample) => this.Updates.Enqueue((pubSub, channel, domain, sample));
    }

    /// <summary>출력에 1을 더하고, 도메인별로 표시를 붙입니다.</summary>
    internal sealed class DomainTagger : IPostProcessorWithTypeUtil
    {
        /// <summary>
        /// For 41 and domain 1, Handle gives 42 and SetDomain turns that into "42@1".
        /// </summary>
        public object? Handle(object value, int domain) => (int)value + 1;
        public object? SetDomain(object? sample, int domain) => $"{sample}@{domain}";
    }

    /// <summary>
    /// This unit has no input type and an int output; Disposed reads the base IsDisposed.
    /// </summary>
    internal sealed class ProbeUnit() : SimulationUnit(null, typeof(int))
    {
        public bool Disposed => this.IsDisposed;
    }

    internal sealed class Counted : IReferenceCounted
    {
        /// <summary>
        /// Starts at 1 for the creator's reference.
        /// </summary>
        public int Count = 1;
        public void Retain() => Interlocked.Increment(ref this.Count);
        public void Release() => Interlocked.Decrement(ref this.Count);
    }

    internal static class Poll
    {
        public static async Task Until(Func<bool> condition)
        {
            // Fails once 500 delays of 10 ms have added up; because it counts delays, the real
            // wait can run past 5 seconds.
            for (var waited = 0; !condition(); waited += 10)
            {
                Assert.True(waited < 5000, "condition not met within 5 seconds");
                await Task.Delay(10);
            }
        }
    }
}
