/*
 * Keeps a concurrent set of distributed locks and, on each Execute, asks every tracked lock not
 * yet released to extend itself if it needs to. ConcurrentDictionary lets Track and Untrack run
 * while Execute is enumerating.
 */
using System.Collections.Concurrent;

namespace Hangfire.Pro.Redis
{
    internal sealed class RedisLockExtender : ILockExtender
    {
        /// <summary>
        /// Values are always null; only the keys are used, as a set.
        /// </summary>
        private readonly ConcurrentDictionary<RedisDistributedLock, object> _distributedLocks = new ConcurrentDictionary<RedisDistributedLock, object>();

        public void Track(RedisDistributedLock distributedLock)
        {
            // Tracking a lock that is already tracked does nothing.
            _distributedLocks.TryAdd(distributedLock, null);
        }

        public void Untrack(RedisDistributedLock distributedLock)
        {
            _distributedLocks.TryRemove(distributedLock, out _);
        }

        public void Execute()
        {
            foreach (var kv in _distributedLocks)
            {
                if (kv.Key.Released)
                {
                    continue;
                }

                kv.Key.ExtendLockIfRequired();
            }
        }

        #region Testing

        internal bool ContainsLock(RedisDistributedLock distributedLock)
        {
            return _distributedLocks.ContainsKey(distributedLock);
        }

        #endregion
    }
}
