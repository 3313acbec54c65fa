/*
 * Sweeps the dequeued list of every registered queue and decides, for each fetched job, whether to
 * leave it, requeue it or evict it. Execute reads the queue names and the live server ids, then
 * calls ProcessQueue for each queue. ProcessQueue holds a per-queue distributed lock while it
 * reads each job's state hash and builds a Redis transaction conditioned on the values it read, so
 * a concurrent change to the hash discards that action. Timeouts are measured from a Checked stamp
 * written the first time a job is seen, using Redis server time. After all queues are done, the
 * thread sleeps for SleepTimeout or until it is cancelled.
 */
using Hangfire.Common;
using Hangfire.Logging;
using Hangfire.Server;
using Hangfire.States;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Hangfire.Pro.Redis
{
    internal sealed class FetchedJobsWatcher : IServerComponent
    {
        private readonly RedisStorage _storage;
        private readonly FetchedJobsWatcherOptions _options;
        private readonly ILog _logger = LogProvider.For<FetchedJobsWatcher>();

        public FetchedJobsWatcher(RedisStorage storage)
            : this(storage, new FetchedJobsWatcherOptions())
        {
        }

        public FetchedJobsWatcher(RedisStorage storage, FetchedJobsWatcherOptions options)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public void Execute(CancellationToken cancellationToken)
        {
            using (var connection = (RedisConnection)_storage.GetConnection())
            {
                var database = connection.DatabaseFactory();

                // The set of live server ids is read once per run and shared by every queue, so a
                // server that registers during the run is not seen until the next pass.
                var queues = database.SetMembers("queues").ToStringArray();
                var serverIds = new HashSet<string>(
                        database.SetMembers("servers").ToStringArray(), 
                        StringComparer.OrdinalIgnoreCase);

                // Each queue is handled on its own, so a lock timeout on one queue does not stop
                // the others.
                foreach (var queue in queues)
                {
                    try
                    {
                        ProcessQueue(queue, serverIds, connection);
                    }
                    catch (Exception ex) when (ex.GetType().Name.Equals("DistributedLockTimeoutException", StringComparison.Ordinal))
                    {
                        // The lock timeout exception is matched by type name. Any other exception
                        // leaves Execute and skips the sleep below.
                        _logger.DebugException($"Could not process fetched jobs on queue {queue} due to an exception", ex);
                    }
                }
            }
            // The wait happens after the connection is disposed, and it returns at once if
            // cancellation has already been requested.
            cancellationToken.Wait(_options.SleepTimeout);
        }

        private void ProcessQueue(string queue, HashSet<string> serverIds, RedisConnection connection)
        {
            _logger.Debug($"Acquiring the lock for the fetched list of the '{queue}' queue...");
            // Holding the lock for the whole scan keeps watchers that use the same key from
            // handling one queue's dequeued list at the same time.
            using (connection.AcquireDistributedLock($"queue:{queue}:dequeued:lock", _options.FetchedLockTimeout))
            {
                _logger.Debug($"Looking for timed out jobs in the '{queue}' queue...");

                var database = connection.DatabaseFactory();

                // Range 0 to -1 reads the whole list.
                var fetchedIds = database.ListRange($"queue:{queue}:dequeued", 0, -1).ToStringArray();

                int requeueCount = 0;

                // Redis server time gives every server the same clock for the timeout checks. If
                // it cannot be read, only this queue is skipped for the current run.
                if (!connection.TryGetServerTime(out var now, out var message))
                {
                    _logger.Warn("Couldn't get current time from Redis: " + message + ". Jobs will be not checked for Invisibility Timeout.");
                    return;
                }

                var processedJobs = new HashSet<string>(StringComparer.Ordinal);
                foreach (var fetchedId in fetchedIds)
                {
                    // An id that appears twice in the list is handled only once.
                    if (!processedJobs.Add(fetchedId))
                    {
                        continue;
                    }

                    // All four fields are read in one call, and any field that is missing comes
                    // back as a null value.
                    var values = database.HashGet($"job:{fetchedId}:state", new RedisValue[] { "State", "Checked", "ServerId", "Requeued" });
                    var state = values[0];
                    var checkedAt = values[1];
                    var serverIdValue = values[2];
                    var requeued = values[3];

                    string requeueMessage = null;
                    string evictMessage = null;

                    // The transaction commits only if all four fields still hold the values read
                    // above, so a job that changed in the meantime is left for the next run.
                    var transaction = database.CreateTransaction();
                    // transaction can be cancelled if for example processed list was changed
                    transaction.AddCondition(Condition.HashEqual($"job:{fetchedId}:state", "State", state));
                    transaction.AddCondition(Condition.HashEqual($"job:{fetchedId}:state", "ServerId", serverIdValue));
                    transaction.AddCondition(Condition.HashEqual($"job:{fetchedId}:state", "Requeued", requeued));
                    transaction.AddCondition(Condition.HashEqual($"job:{fetchedId}:state", "Checked", checkedAt));

                    // The job is Processing on a server whose context lives in this process. It is
                    // skipped if a local worker still holds it; otherwise it is requeued at once.
                    if (ProcessingState.StateName.Equals(state, StringComparison.OrdinalIgnoreCase) &&
                        serverIdValue.HasValue && RedisConnection.ServerContexts.TryGetValue((string)serverIdValue, out _))
                    {
                        if (RedisFetchedJob.IsActiveJobId(fetchedId))
                        {
                            continue;
                        }

                        requeueMessage = "Background job was re-queued, because no worker is processing it";
                    }
                    // If the server that has requeued the job is already declared "inactive" it means
                    // that it's crashed or hasn't been able to recover / requeue the job for some reason.
                    // In this rare case it's much safer to resume processing of the job. Otherwise, if it's stuck
                    // in Processing state we're getting zombie.
                    else if (ProcessingState.StateName.Equals(state, StringComparison.OrdinalIgnoreCase) &&
                        !serverIdValue.IsNull && requeued.IsNull)
                    {
                        // The owning server is still registered, so the job is left alone.
                        if (serverIds.Contains(serverIdValue))
                        {
                            continue;
                        }

                        // The server must still be absent when the transaction commits, so a
                        // server that re-registers in between makes the transaction discard.
                        transaction.AddCondition(Condition.SetNotContains("servers", serverIdValue));

                        // On the first sighting only the Checked stamp is written, and the
                        // decision waits for a later run.
                        if (checkedAt.IsNull)
                        {
                            transaction.HashSetAsync($"job:{fetchedId}:state", "Checked", JobHelper.SerializeDateTime(now), flags: CommandFlags.FireAndForget);
                        }
                        else
                        {
                            var start = JobHelper.DeserializeDateTime(checkedAt);

                            // There is a one-minute grace period after Checked. For example, with
                            // Checked at 12:00:00, a run at 12:00:50 skips the job and a run at
                            // 12:01:10 requeues it.
                            if (now <= start.Add(ProcessingStateTransitionTimeout))
                            {
                                continue;
                            }

                            // Storing the dead server id in Requeued makes requeued non-null, so
                            // later runs no longer take this branch for the same job.
                            transaction.HashSetAsync($"job:{fetchedId}:state", "Requeued", serverIdValue, flags: CommandFlags.FireAndForget);

                            requeueMessage = "Background job was re-queued, because its server is inactive";
                        }
                    }
                    else if (SucceededState.StateName.Equals(state, StringComparison.OrdinalIgnoreCase) ||
                        DeletedState.StateName.Equals(state, StringComparison.OrdinalIgnoreCase))
                    {
                        // A Succeeded or Deleted job stays in the dequeued list for
                        // InvisibilityTimeout after its first sighting before it is evicted.
                        if (checkedAt.IsNull)
                        {
                            transaction.HashSetAsync($"job:{fetchedId}:state", "Checked", JobHelper.SerializeDateTime(now), flags: CommandFlags.FireAndForget);
                        }
                        else
                        {
                            var start = JobHelper.DeserializeDateTime(checkedAt);

                            if (now <= start.Add(_options.InvisibilityTimeout))
                            {
                                continue;
                            }

                            evictMessage = "it is in a final state";
                        }
                    }
                    // job has expired
                    else if (state.IsNull)
                    {
                        // A missing state hash means the job data has gone, so the job is evicted
                        // without waiting.
                        evictMessage = "it has been expired";
                    }
                    else
                    {
                        // Any other state, including Processing with Requeued already set or with
                        // no ServerId, is requeued once InvisibilityTimeout has passed since
                        // Checked, which is five minutes by default.
                        if (checkedAt.IsNull)
                        {
                            transaction.HashSetAsync($"job:{fetchedId}:state", "Checked", JobHelper.SerializeDateTime(now), flags: CommandFlags.FireAndForget);
                        }
                        else
                        {
                            var start = JobHelper.DeserializeDateTime(checkedAt);

                            if (now <= start.Add(_options.InvisibilityTimeout))
                            {
                                continue;
                            }

                            requeueMessage = "Background job was re-queued, because InvisibilityTimeout exceeded";
                        }
                    }

                    if (!string.IsNullOrEmpty(requeueMessage))
                    {
                        RedisFetchedJob.Requeue(transaction, queue, fetchedId, true);

                        requeueCount++;
                        _logger.Warn("Requeueing job '" + fetchedId + "': " + requeueMessage);
                    }
                    else if (!string.IsNullOrEmpty(evictMessage))
                    {
                        RedisFetchedJob.RemoveFromFetchedList(transaction, queue, fetchedId, true);
                        // Evictions are added to the same counter, so the "no timed out jobs"
                        // message appears only when nothing was requeued or evicted.
                        requeueCount++;
                        _logger.Warn("Evicting job '" + fetchedId + "' from the queue '" + queue + "': " + evictMessage);
                    }
                    // The transaction also runs when no message was set, and then it commits only
                    // the Checked stamp.
                    try
                    {
                        connection.ExecuteTransaction(transaction);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException && ex.Message.StartsWith("Transaction was discarded", StringComparison.Ordinal))
                    {
                        // Transaction can be cancelled if for some reason if the job was processed by the other server / fx in the meantime so error is expected
                    }
                    catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
                    {
                        // Other errors are logged only at debug level, and the loop moves on to
                        // the next job. That job is tried again on the next run.
                        _logger.DebugException($"Job '{fetchedId}' wasn't handled due to an exception. Will be retried on next run.", ex);
                    }
                }
                if (requeueCount == 0)
                {
                    _logger.Debug($"No timed out jobs were found in the '{queue}' queue");
                }
            }
        }

        /// <summary>
        /// Builds a history entry from the state's serialized data plus State, Reason and a UTC
        /// CreatedAt, and queues a left push onto the job's history list inside the given
        /// transaction.
        /// </summary>
        internal static void AddJobState(ITransaction transaction, string jobId, IState state)
        {
            var dto = new Dictionary<string, string>(state.SerializeData())
            {
                { "State", state.Name },
                { "Reason", state.Reason },
                { "CreatedAt", JobHelper.SerializeDateTime(DateTime.UtcNow) }
            };

            transaction.ListLeftPushAsync($"job:{jobId}:history", SerializationHelper.Serialize(dto, SerializationOption.TypedInternal), flags: CommandFlags.FireAndForget);
        }

        /// <summary>
        /// This is the grace period the inactive-server branch waits after Checked.
        /// </summary>
        private static readonly TimeSpan ProcessingStateTransitionTimeout = TimeSpan.FromMinutes(1);
    }

    internal sealed class FetchedJobsWatcherOptions
    {
        public FetchedJobsWatcherOptions()
        {
            // The defaults are a one-minute lock wait, a five-minute invisibility timeout and a
            // one-minute pause between runs.
            FetchedLockTimeout = TimeSpan.FromMinutes(1);
            InvisibilityTimeout = TimeSpan.FromMinutes(5);
            SleepTimeout = TimeSpan.FromMinutes(1);
        }

        public TimeSpan FetchedLockTimeout { get; set; }
        
        /// <summary>
        /// This is how long after its first Checked stamp a job that is not Processing stays in the
        /// dequeued list before it is requeued or evicted.
        /// </summary>
        public TimeSpan InvisibilityTimeout { get; set; }

        public TimeSpan SleepTimeout { get; set; }
    }
}
