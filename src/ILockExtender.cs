namespace Hangfire.Pro.Redis
{
    /// <summary>
    /// Keeps the expiry of held distributed locks extended until they are untracked.
    /// </summary>
    internal interface ILockExtender
    {
        void Track(RedisDistributedLock distributedLock);
        void Untrack(RedisDistributedLock distributedLock);
    }
}
