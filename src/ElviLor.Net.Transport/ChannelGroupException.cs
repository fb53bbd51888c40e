/*
 * Exception carrying every failed channel with its exception, enumerable as pairs; the message
 * counts the failures and the first one becomes InnerException. For example, three failures give
 * "3 channel write(s) failed.", while an empty list gives a count of 0 and no inner exception,
 * since FirstOrDefault yields a default pair whose Value is null.
 */
using System.Collections;

namespace ElviLor.Enc.Net
{
    /// <summary>그룹 쓰기에서 실패한 채널과 그 예외</summary>
    public class ChannelGroupException : Exception, IEnumerable<KeyValuePair<IChannel, Exception>>
    {
        private readonly IReadOnlyList<KeyValuePair<IChannel, Exception>> failures;

        public ChannelGroupException(IReadOnlyList<KeyValuePair<IChannel, Exception>> failures)
            : base($"{failures.Count} channel write(s) failed.", failures.FirstOrDefault().Value)
        {
            this.failures = failures;
        }

        public IEnumerator<KeyValuePair<IChannel, Exception>> GetEnumerator()
        {
            return this.failures.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
