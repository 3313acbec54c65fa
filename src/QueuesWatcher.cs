using Hangfire.Logging;
using Hangfire.Server;
using StackExchange.Redis;
using System;
using System.Threading;

namespace Hangfire.Pro.Redis
{
    // Deregisters queues that are empty or contain only expired jobs
    internal sealed class QueuesWatcher : IServerComponent
    {
        /// <summary>
        /// Passes are 30 minutes apart, and cancellation ends the wait early.
        /// </summary>
        private static readonly TimeSpan SleepTimeout = TimeSpan.FromMinutes(30);

        private readonly RedisStorage _storage;
        private readonly ILog _logger = LogProvider.GetLogger(typeof(QueuesWatcher));

        public QueuesWatcher(RedisStorage storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        public void Execute(CancellationToken cancellationToken)
        {
            using (var connection = (RedisConnection)_storage.GetConnection())
            {
                var database = connection.DatabaseFactory();

                // The queue names are read once per pass, so a queue registered later is checked
                // on the next pass.
                var queues = database.SetMembers("queues").ToStringArray();

                foreach (var queue in queues)
                {
                    // The connection decides per queue whether it is abandoned and removes it, and
                    // it returns true only when it did so.
                    if (connection.CleanupQueueIfAbandoned(queue))
                    {
                        _logger.Debug($"The queue '{queue}' has been deregistered due to being empty or containing only expired jobs.");
                    }
                }
            }

            // The wait starts after the connection is disposed.
            cancellationToken.Wait(SleepTimeout);
        }
    }
}
