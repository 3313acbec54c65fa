using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Annotations;

namespace Hangfire.Pro.Redis
{
    /// <summary>
    /// The default transaction: the legacy one, with the existence checks bounded by
    /// MaxJobsToCheck and the variadic commands split to stay within MultiBulkLengthLimit.
    /// </summary>
    internal sealed class RedisTransaction : RedisLegacyTransaction
    {
        public const int DefaultMaxStateHistoryLength = 10;

        private readonly RedisTransactionOptions _options;

        public RedisTransaction([NotNull] RedisConnection connection, [NotNull] RedisTransactionOptions options)
            : base(connection)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        protected override int MaxJobsToCheck => _options.MaxJobsToCheck;

        /// <summary>
        /// A command carries its name and key, then at most two arguments per item, so for example
        /// a limit of 10 gives 4 items per command.
        /// </summary>
        private int ItemsPerCommand => Math.Max(1, (_options.MultiBulkLengthLimit - 2) / 2);

        public override void AddRangeToSet(string key, IList<string> items)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (items == null) throw new ArgumentNullException(nameof(items));

            foreach (var chunk in items.Chunk(ItemsPerCommand))
            {
                base.AddRangeToSet(key, chunk);
            }
        }

        public override void SetRangeInHash(string key, IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (keyValuePairs == null) throw new ArgumentNullException(nameof(keyValuePairs));

            foreach (var chunk in keyValuePairs.Chunk(ItemsPerCommand))
            {
                base.SetRangeInHash(key, chunk);
            }
        }
    }

    internal sealed class RedisTransactionOptions
    {
        public const int DefaultMaxJobsToCheck = 1000;

        public int MultiBulkLengthLimit { get; set; }

        /// <summary>
        /// How many of the jobs that the transaction names, but doesn't create, must exist for it
        /// to commit; 0 checks none.
        /// </summary>
        public int MaxJobsToCheck { get; set; }
    }
}
