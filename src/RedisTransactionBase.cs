using Hangfire.Storage;

namespace Hangfire.Pro.Redis
{
    internal abstract class RedisTransactionBase : JobStorageTransaction
    {
        /// <summary>
        /// True once Commit has applied the transaction; a fetched job removed in it then skips
        /// its own removal or requeue.
        /// </summary>
        internal abstract bool Committed { get; }
    }
}
