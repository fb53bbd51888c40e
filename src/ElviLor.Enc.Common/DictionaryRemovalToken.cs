/*
 * Removes its key from a concurrent dictionary on disposal, whatever value the key holds by then.
 * Disposing twice, or after the key is gone, does nothing because TryRemove just returns false.
 */
using System.Collections.Concurrent;

namespace ElviLor.Enc.Common
{
    /// <summary>해제 시 사전에서 키를 제거합니다.</summary>
    public sealed class DictionaryRemovalToken<TKey, TValue> : IDisposable where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, TValue> dictionary;
        private readonly TKey key;

        public DictionaryRemovalToken(ConcurrentDictionary<TKey, TValue> dictionary, TKey key)
        {
            this.dictionary = dictionary;
            this.key = key;
        }

        public void Dispose()
        {
            this.dictionary.TryRemove(this.key, out _);
        }
    }
}
