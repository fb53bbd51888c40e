/*
 * Holds a set of channels and writes one message to every channel that matches, with all writes
 * running at once. Each channel write retains the message once, and the channel releases it after
 * sending; a failed write releases it here instead. This leaves the caller's own reference as it
 * was. When any write fails, all failures are gathered into one ChannelGroupException instead of
 * surfacing only the first.
 */
using ElviLor.Enc.Common;
using System.Collections;
using System.Collections.Concurrent;

namespace ElviLor.Enc.Net
{
    public class DefaultChannelGroup : IChannelGroup
    {
        /// <summary>
        /// Used as a set where only the keys matter; TryAdd returns false for a channel already
        /// present, so Add reports duplicates.
        /// </summary>
        private readonly ConcurrentDictionary<IChannel, byte> channels = new();

        public DefaultChannelGroup(IEventExecutor executor)
        {
        }

        public bool Add(IChannel channel)
        {
            return this.channels.TryAdd(channel, 0);
        }

        public bool Remove(IChannel channel)
        {
            return this.channels.TryRemove(channel, out _);
        }

        /// <summary>일치하는 모든 채널에 쓰고, 실패한 채널이 있으면 ChannelGroupException으로 모아 던집니다.</summary>
        public async Task WriteAndFlushAsync(object message, IChannelMatcher matcher)
        {
            // ToList starts every write before the first await and keeps the same tasks for the
            // failure scan; a lazy query would start the writes again when enumerated a second
            // time. An exception from the matcher escapes here, before any write starts.
            var writes = this.channels.Keys.Where(matcher.Matches).Select(channel => (Channel: channel, Task: WriteAsync(channel, message))).ToList();
            try
            {
                await Task.WhenAll(writes.Select(write => write.Task)).ConfigureAwait(false);
            }
            catch
            {
                // A canceled write has no Exception, so it is reported as TaskCanceledException;
                // for example, if one of three writes faults and another is canceled, two pairs
                // are reported.
                var failures = writes
                    .Where(write => !write.Task.IsCompletedSuccessfully)
                    .Select(write => KeyValuePair.Create(write.Channel, write.Task.Exception?.GetBaseException() ?? new TaskCanceledException(write.Task)))
                    .ToList();
                throw new ChannelGroupException(failures);
            }
        }

        private static async Task WriteAsync(IChannel channel, object message)
        {
            // 채널마다 참조를 하나씩 넘기고, 쓰기가 실패하면 되돌린다
            (message as IReferenceCounted)?.Retain();
            try
            {
                await channel.WriteAndFlushAsync(message).ConfigureAwait(false);
            }
            catch
            {
                (message as IReferenceCounted)?.Release();
                throw;
            }
        }

        public IEnumerator<IChannel> GetEnumerator()
        {
            // Keys returns a snapshot, so channels added or removed during enumeration do not
            // change what is enumerated.
            return this.channels.Keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
