/*
 * Presents a transport as a channel. Registration fails with ClosedChannelException unless the
 * transport is open; otherwise it records the event loop on that loop's own thread and completes
 * once that has run. Writes check the transport again and send through it. They release one
 * reference of a reference-counted message only after the send succeeds, matching the hand-over in
 * DefaultChannelGroup.
 */
using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net
{
    /// <summary>자신의 채널이 없는 트랜스포트를 채널로 감쌉니다.</summary>
    public class TransportChannelAdapter : IChannel
    {
        public TransportChannelAdapter(ITransport transport, ChannelType channelType)
        {
            this.Transport = transport;
            this.ChannelType = channelType;
        }

        public ChannelType ChannelType { get; set; }

        public bool Registered { get; private set; }

        public IEventLoop? EventLoop { get; private set; }

        public ITransport? Transport { get; set; }

        public Task RegisterAsync(IEventLoop eventLoop)
        {
            if (this.Transport?.IsOpen != true)
            {
                // The error comes back as a faulted task rather than a thrown exception, so
                // callers see it only on await.
                return Task.FromException(new ClosedChannelException());
            }
            // Continuations run asynchronously, so code awaiting registration does not run inline
            // on the event loop's thread.
            var registration = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            eventLoop.Execute(_ =>
            {
                this.EventLoop = eventLoop;
                this.Registered = true;
                registration.SetResult();
            }, this);
            return registration.Task;
        }

        public Task DeregisterAsync()
        {
            this.Registered = false;
            this.EventLoop = null;
            return Task.CompletedTask;
        }

        public async Task WriteAndFlushAsync(object message)
        {
            // Reading Transport once keeps the open check and the send on the same instance even
            // if the property is reassigned in between.
            var transport = this.Transport;
            if (transport?.IsOpen != true)
            {
                throw new ClosedChannelException();
            }
            // If SendAsync throws, the release below is skipped and the reference stays with the
            // caller, as DefaultChannelGroup expects.
            await transport.SendAsync(message).ConfigureAwait(false);
            (message as IReferenceCounted)?.Release();
        }
    }
}
