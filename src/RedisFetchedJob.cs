/*
 * Represents one job taken from a Redis queue and makes sure it either leaves the dequeued list or
 * goes back to the queue. RemoveFromQueue and Requeue each run a Redis transaction of
 * fire-and-forget commands built by the static helpers. Both do nothing once a linked storage
 * transaction has committed. Dispose requeues a job that was neither removed nor requeued, then
 * drops it from a process-wide, reference-counted set of active job ids that IsActiveJobId reads.
 */
using System;
using System.Collections.Generic;
using Hangfire.Annotations;
using Hangfire.Storage;
using StackExchange.Redis;

namespace Hangfire.Pro.Redis
{
    internal sealed class RedisFetchedJob : IFetchedJob
    {
        private readonly Func<IDatabase> _databaseFactory;
        private bool _disposed;
        private bool _removedFromQueue;
        private bool _requeued;

        public RedisFetchedJob(
            [NotNull] Func<IDatabase> databaseFactory,
            [NotNull] string jobId,
            [NotNull] string queue)
        {
            _databaseFactory = databaseFactory ?? throw new ArgumentNullException(nameof(databaseFactory));

            JobId = jobId ?? throw new ArgumentNullException(nameof(jobId));
            Queue = queue ?? throw new ArgumentNullException(nameof(queue));

            RegisterJobId(jobId);
        }

        public string JobId { get; }
        public string Queue { get; }
        internal RedisTransactionBase Transaction { get; set; }

        public void Dispose()
        {
            // Guards against repeated Dispose calls so the id's count drops once per instance.
            if (_disposed) return;

            if (!_removedFromQueue && !_requeued)
            {
                // Failures of catchable exception types while requeuing are swallowed so that
                // Dispose still unregisters the id.
                try
                {
                    Requeue();
                }
                catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
                {
                }
            }

            UnregisterJobId(JobId);

            _disposed = true;
        }

        public void RemoveFromQueue()
        {
            // Once the linked transaction has committed, the removal was already part of it, so
            // nothing is sent.
            if (Transaction?.Committed == true) return;

            var transaction = _databaseFactory().CreateTransaction();

            RemoveFromFetchedList(transaction, Queue, JobId);

            // synchronously execute transaction
            transaction.Execute(CommandFlags.DemandMaster);

            _removedFromQueue = true;
        }

        public void Requeue()
        {
            if (Transaction?.Committed == true) return;

            var transaction = _databaseFactory().CreateTransaction();

            Requeue(transaction, Queue, JobId);

            // synchronously execute transaction
            transaction.Execute(CommandFlags.DemandMaster);

            _requeued = true;
        }

        /// <summary>
        /// Counts live instances per job id; ids are compared case-insensitively, and access is
        /// guarded by locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, int> _activeJobIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal static void Requeue(IDatabaseAsync transaction, string queue, string jobId, bool removeAll = false)
        {
            // Pushes the id on the right end of the queue list and notifies the events channel
            // before removing it from the dequeued list.
            transaction.ListRightPushAsync($"queue:{queue}", jobId, When.Always, CommandFlags.FireAndForget);
            transaction.PublishAsync($"queue:{queue}:events", "", CommandFlags.FireAndForget);

            RemoveFromFetchedList(transaction, queue, jobId, removeAll);
        }

        internal static void RemoveFromFetchedList(IDatabaseAsync transaction, string queue, string jobId, bool removeAll = false)
        {
            // removeAll selects count 0, which removes every occurrence, while -1 removes one from
            // the tail; the fetch markers are then cleared from the job hash and the state hash.
            transaction.ListRemoveAsync($"queue:{queue}:dequeued", jobId, removeAll ? 0 : -1, CommandFlags.FireAndForget);
            transaction.HashDeleteAsync($"job:{jobId}", new RedisValue[] { "Fetched", "Checked" }, CommandFlags.FireAndForget);
            transaction.HashDeleteAsync($"job:{jobId}:state", new RedisValue[] { "Checked", "LastCheck" }, CommandFlags.FireAndForget);
        }

        internal static bool IsActiveJobId([NotNull] string jobId)
        {
            if (jobId == null) throw new ArgumentNullException(nameof(jobId));

            lock (_activeJobIds)
            {
                return _activeJobIds.ContainsKey(jobId);
            }
        }

        private static void RegisterJobId([NotNull] string jobId)
        {
            lock (_activeJobIds)
            {
                if (_activeJobIds.TryGetValue(jobId, out var counter))
                {
                    // Two instances for the same id give a count of 2; disposing one leaves 1, so
                    // the id stays active.
                    _activeJobIds[jobId] = counter + 1;
                }
                else
                {
                    _activeJobIds.Add(jobId, 1);
                }
            }
        }

        private static void UnregisterJobId([NotNull] string jobId)
        {
            lock (_activeJobIds)
            {
                if (_activeJobIds.TryGetValue(jobId, out var counter))
                {
                    if (counter > 1)
                    {
                        _activeJobIds[jobId] = counter - 1;
                    }
                    else
                    {
                        _activeJobIds.Remove(jobId);
                    }
                }
            }
        }
    }
}
