/*
 * Memoizing cache guarded by a single lock shared by all keys.
 */
using System;
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Shared.Utils
{
    /// <summary>
    /// 线程安全字典：GetOrAdd 在锁内取值或创建，同一键的值只创建一次
    /// </summary>
    public class BlockingDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();
        private readonly object syncRoot = new object();

        public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory)
        {
            lock (syncRoot)
            {
                if (!dictionary.TryGetValue(key, out var value))
                {
                    // The factory runs while the lock is held, so other callers wait. If the
                    // factory throws, nothing is stored and the next call retries; a null key
                    // throws from Dictionary.
                    value = valueFactory(key);
                    dictionary.Add(key, value);
                }
                return value;
            }
        }
    }
}
