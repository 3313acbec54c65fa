/*
 * Records storage writes as delegates and replays them into a single StackExchange.Redis
 * transaction when Commit runs. Each public method checks its arguments, then appends a closure to
 * _commands, so nothing reaches Redis before Commit. Commit creates the transaction and adds a
 * condition requiring the Type field for each job touched by SetJobState or SetJobParameter but
 * not created here. It then replays the closures in the order they were added, and queues a
 * release script for each owned lock. Locks from AcquireDistributedLock are disposed after the
 * commit attempt, whether it succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Annotations;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;
using StackExchange.Redis;

namespace Hangfire.Pro.Redis
{
    // ReSharper disable once InconsistentNaming
    internal class RedisLegacyTransaction : RedisTransactionBase
    {
        /// <summary>
        /// IDs of jobs whose hash is written by this same transaction, so Commit adds no existence
        /// condition for them.
        /// </summary>
        private readonly HashSet<string> _jobsCreated = new HashSet<string>();
        /// <summary>
        /// IDs of jobs that must already exist at commit; Commit subtracts _jobsCreated from this
        /// set before adding conditions.
        /// </summary>
        private readonly HashSet<string> _jobsRequired = new HashSet<string>();
        private readonly RedisConnection _connection;
        /// <summary>
        /// Deferred writes, run in the order they were added against the transaction built in
        /// Commit.
        /// </summary>
        private readonly List<Action<ITransaction>> _commands = new List<Action<ITransaction>>();
        /// <summary>
        /// Locks taken through AcquireDistributedLock; Commit releases them inside its transaction
        /// and disposes them, and Dispose disposes them too.
        /// </summary>
        private readonly List<RedisConnection.DistributedLockWrapper> _acquiredLocks = new List<RedisConnection.DistributedLockWrapper>();
        /// <summary>
        /// Set only after ExecuteTransaction returns without throwing.
        /// </summary>
        private bool _committed;
        
        public RedisLegacyTransaction([NotNull] RedisConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            _connection = connection;
        }

        internal override bool Committed
        {
            get { return _committed; }
        }

        /// <summary>
        /// Caps the number of existence conditions Commit adds; with int.MaxValue every required
        /// job is checked.
        /// </summary>
        protected virtual int MaxJobsToCheck => int.MaxValue;

        public override void Dispose()
        {
            // Commit already disposes these locks in its finally block, so after a commit each
            // lock's Dispose runs a second time here.
            foreach (var @lock in _acquiredLocks)
            {
                @lock.Dispose();
            }

            base.Dispose();
        }

        public override void Commit()
        {
            var transaction = _connection.DatabaseFactory().CreateTransaction();
            
            // Example: if required is {a, b} and created is {b}, only a is checked, because b's
            // hash does not exist until this transaction runs.
            var jobsToCheck = new HashSet<string>(_jobsRequired);
            jobsToCheck.ExceptWith(_jobsCreated);

            // HashSet enumeration order is unspecified, so when the cap applies, which jobs get
            // checked is not defined.
            foreach (var jobId in jobsToCheck.Take(MaxJobsToCheck))
            {
                // If any listed job hash lacks its Type field, the condition fails and Redis
                // applies none of the queued commands.
                transaction.AddCondition(Condition.HashExists("job:" + jobId, "Type"));
            }

            // Closures capture their arguments at call time but issue their commands only now.
            foreach (var command in _commands)
            {
                command(transaction);
            }

            // Release scripts are queued after all writes, so the locks are freed in the same
            // atomic step that applies the writes.
            foreach (var @lock in _acquiredLocks) {
                // release locks
                if (@lock.OwnsLock) {
                    // Deletes the lock key only while it still holds this lock's token, first
                    // publishing on channel prefix + key + ":ev"; otherwise it returns 0 and
                    // leaves the key untouched.
                    const string script = @"if redis.replicate_commands~=nil then redis.replicate_commands() end
if redis.call(""get"",KEYS[1]) == ARGV[1] then
	redis.call('publish',ARGV[2]..KEYS[1].."":ev"","""")
	return redis.call(""del"",KEYS[1])
else
	return 0
end";
                    // A null ChannelPrefix is passed as an empty string so that ARGV[2] is always
                    // a value.
                    transaction.ScriptEvaluateAsync(script, new RedisKey[] {@lock.Resource}, new RedisValue[] {@lock.Token, (string)_connection.ConfigurationOptions.ChannelPrefix ?? string.Empty});
                }
            }

            try
            {
                // If this throws, no lock is reported as released and _committed stays false.
                _connection.ExecuteTransaction(transaction);

                foreach (var @lock in _acquiredLocks)
                {
                    @lock.TryReportReleased();
                }

                _committed = true;
            }
            finally
            {
                // Runs on success and on failure, so no lock wrapper stays open after a commit
                // attempt.
                foreach (var @lock in _acquiredLocks)
                {
                    @lock.Dispose();
                }
            }
        }

        public override void AcquireDistributedLock([NotNull]string resource, TimeSpan timeout)
        {
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }

            // The wrapper is not released on its own; Commit releases it inside the transaction,
            // or it is disposed by Dispose.
            var distributedLock = new RedisConnection.DistributedLockWrapper(_connection, resource, timeout); 
            _acquiredLocks.Add(distributedLock);
        }

        public override string CreateJob(
            Job job, 
            IDictionary<string, string> parameters, 
            DateTime createdAt, 
            TimeSpan expireIn)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            // The ID is returned before anything is written, so callers can use it in later calls
            // on this same transaction.
            var jobId = Guid.NewGuid().ToString();
            var entries = RedisConnection.GetJobEntries(job, parameters, createdAt);
            _commands.Add(transaction =>
            {
                transaction.HashSetAsync("job:" + jobId, entries, CommandFlags.FireAndForget);
                transaction.KeyExpireAsync("job:" + jobId, expireIn, CommandFlags.FireAndForget);
            });

            // Recording the ID stops SetJobState or SetJobParameter on this job from adding an
            // existence condition that would fail.
            _jobsCreated.Add(jobId);
            return jobId;
        }

        public override void ExpireJob(string jobId, TimeSpan expireIn)
        {
            if (jobId == null)
            {
                throw new ArgumentNullException("jobId");
            }
            
            _commands.Add(transaction =>
            {
                transaction.KeyExpireAsync("job:" + jobId, expireIn, CommandFlags.FireAndForget);
                // The history list and state hash get the same time-to-live as the job hash.
                transaction.KeyExpireAsync("job:" + jobId + ":history", expireIn, CommandFlags.FireAndForget);
                transaction.KeyExpireAsync("job:" + jobId + ":state", expireIn, CommandFlags.FireAndForget);
            });
        }

        public override void PersistJob(string jobId)
        {
            if (jobId == null)
            {
                throw new ArgumentNullException("jobId");
            }

            _commands.Add(transaction =>
            {
                transaction.KeyPersistAsync("job:" + jobId, CommandFlags.FireAndForget);
                transaction.KeyPersistAsync("job:" + jobId + ":history", CommandFlags.FireAndForget);
                transaction.KeyPersistAsync("job:" + jobId + ":state", CommandFlags.FireAndForget);
            });
        }

        public override void SetJobState(string jobId, IState state)
        {
            if (jobId == null)
            {
                throw new ArgumentNullException("jobId");
            }

            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            // This snapshot is taken at call time; collection-initializer Add throws if
            // SerializeData already holds a State or CreatedAt key. Reason is skipped only when
            // null here, while the history entry also skips an empty reason.
            var storedData = new Dictionary<string, string>(state.SerializeData())
            {
                { "State", state.Name },
                { "CreatedAt", JobHelper.SerializeDateTime(DateTime.UtcNow) }
            };

            if (state.Reason != null)
            {
                storedData.Add("Reason", state.Reason);
            }

            _commands.Add(transaction =>
            {
                // The job hash holds only the current state name; the ":state" hash is deleted
                // before being rewritten so fields from the previous state do not remain.
                transaction.HashSetAsync("job:" + jobId, "State", state.Name, When.Always, CommandFlags.FireAndForget);
                
                transaction.KeyDeleteAsync("job:" + jobId + ":state", CommandFlags.FireAndForget);
                transaction.HashSetAsync("job:" + jobId + ":state", storedData.Select(y => new HashEntry(y.Key, y.Value)).ToArray(), CommandFlags.FireAndForget);

                // SetJobState also appends a history entry, so calling AddJobState as well for the
                // same state pushes two entries.
                AddJobState(transaction, jobId, state);
            });

            // The job must already exist at commit unless it is created by this same transaction.
            _jobsRequired.Add(jobId);
        }

        public override void AddJobState(string jobId, IState state)
        {
            if (jobId == null)
            {
                throw new ArgumentNullException("jobId");
            }

            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            // The history entry is built when Commit runs, not now.
            _commands.Add(x => AddJobState(x, jobId, state));
        }

        private void AddJobState(ITransaction transaction, string jobId, IState state)
        {
            // CreatedAt here is the time the closure runs during Commit, not the time of the
            // public call.
            var storedData = new Dictionary<string, string>(state.SerializeData())
            {
                { "State", state.Name },
                { "CreatedAt", JobHelper.SerializeDateTime(DateTime.UtcNow) }
            };

            if (!string.IsNullOrEmpty(state.Reason))
            {
                storedData.Add("Reason", state.Reason);
            }

            // Left push keeps the newest entry at index 0.
            transaction.ListLeftPushAsync(
                "job:" + jobId + ":history",
                SerializationHelper.Serialize(storedData, SerializationOption.TypedInternal),
                When.Always,
                CommandFlags.FireAndForget);

            // LTRIM keeps indices 0 to max inclusive, so MaxStateHistoryLength 10 gives max 9 and
            // keeps the 10 newest entries.
            var max = _connection.Options.MaxStateHistoryLength - 1;

            // ensure max is not negative
            if (max < 0)
            {
                // A configured length of 0 or below falls back to the default length.
                max = RedisTransaction.DefaultMaxStateHistoryLength - 1;
            }
            
            transaction.ListTrimAsync("job:" + jobId + ":history", 0, max, CommandFlags.FireAndForget);
        }

        public override void AddToQueue(string queue, string jobId)
        {
            if (queue == null)
            {
                throw new ArgumentNullException("queue");
            }

            if (jobId == null)
            {
                throw new ArgumentNullException("jobId");
            }

            _commands.Add(transaction =>
            {
                // Registers the queue name in the "queues" set, pushes the job ID onto the left of
                // the queue list, and publishes an empty message on the queue's events channel.
                transaction.SetAddAsync("queues", queue, CommandFlags.FireAndForget);
                transaction.ListLeftPushAsync("queue:" + queue, jobId, When.Always, CommandFlags.FireAndForget);
                transaction.PublishAsync("queue:" + queue + ":events", "", CommandFlags.FireAndForget);
            });
        }

        public override void RemoveFromQueue(IFetchedJob fetchedJob)
        {
            if (fetchedJob == null)
            {
                throw new ArgumentNullException("fetchedJob");
            }
            // Only RedisFetchedJob carries the queue and job ID that removal needs.
            if (!(fetchedJob is RedisFetchedJob fetched))
            {
                throw new ArgumentException("Argument must be of type Hangfire.Pro.Redis.RedisFetchedJob", "fetchedJob");
            }

            _commands.Add(transaction =>
            {
                RedisFetchedJob.RemoveFromFetchedList(transaction, fetched.Queue, fetched.JobId, false);
                // The fetched job is linked to this transaction only when Commit replays the
                // closure, not at call time.
                fetched.Transaction = this;
            });
        }

        public override void IncrementCounter(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            _commands.Add(x => x.StringIncrementAsync(key, 1L, CommandFlags.FireAndForget));
        }

        public override void IncrementCounter(string key, TimeSpan expireIn)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            _commands.Add(transaction =>
            {
                transaction.StringIncrementAsync(key, 1L, CommandFlags.FireAndForget);
                // The expiry is reset on every increment, so the counter lives for expireIn after
                // its last change.
                transaction.KeyExpireAsync(key, expireIn, CommandFlags.FireAndForget);
            });
        }

        public override void DecrementCounter(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            _commands.Add(x => x.StringDecrementAsync(key, 1L, CommandFlags.FireAndForget));
        }

        public override void DecrementCounter(string key, TimeSpan expireIn)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            _commands.Add(transaction =>
            {
                transaction.StringDecrementAsync(key, 1L, CommandFlags.FireAndForget);
                transaction.KeyExpireAsync(key, expireIn, CommandFlags.FireAndForget);
            });
        }

        public override void AddToSet(string key, string value)
        {
            // A plain set add uses score 0, so members added this way tie on score.
            AddToSet(key, value, 0d);
        }

        public override void AddToSet(string key, string value, double score)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // Sets are stored as Redis sorted sets; adding an existing member only updates its
            // score.
            _commands.Add(x => x.SortedSetAddAsync(key, value, score, CommandFlags.FireAndForget));
        }

        public override void RemoveFromSet(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            _commands.Add(x => x.SortedSetRemoveAsync(key, value, CommandFlags.FireAndForget));
        }

        public override void InsertToList(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            _commands.Add(x => x.ListLeftPushAsync(key, value, When.Always, CommandFlags.FireAndForget));
        }

        public override void RemoveFromList(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // A count of 0 removes every occurrence of the value.
            _commands.Add(x => x.ListRemoveAsync(key, value, 0L, CommandFlags.FireAndForget));
        }

        public override void TrimList(string key, int keepStartingFrom, int keepEndingAt)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // Both bounds are inclusive and follow LTRIM rules, where negative indices count from
            // the end of the list.
            _commands.Add(x => x.ListTrimAsync(key, keepStartingFrom, keepEndingAt, CommandFlags.FireAndForget));
        }

        public override void SetRangeInHash(string key, IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (keyValuePairs == null)
            {
                throw new ArgumentNullException("keyValuePairs");
            }
            
            // The helper splits the pairs into fields to delete and entries to set; when its
            // returned collection is empty, no command is queued.
            if (RedisConnection.ExtractUpdatedAndDeletedFields(keyValuePairs, out RedisValue[] deleted, out HashEntry[] updated).Count == 0)
            {
                return;
            }
            
            _commands.Add(x =>
            {
                // Deletes run before sets within this closure.
                x.HashDeleteAsync(key, deleted, CommandFlags.FireAndForget);
                x.HashSetAsync(key, updated, CommandFlags.FireAndForget);
            });
        }

        public override void RemoveHash(string key)
        {
            // Removing a hash is a plain key delete.
            DeleteKey(key);
        }

        public override void ExpireHash(string key, TimeSpan expireIn)
        {
            ExpireKey(key, expireIn);
        }

        public override void ExpireSet(string key, TimeSpan expireIn)
        {
            ExpireKey(key, expireIn);
        }

        public override void ExpireList(string key, TimeSpan expireIn)
        {
            ExpireKey(key, expireIn);
        }

        public override void PersistHash(string key)
        {
            PersistKey(key);
        }

        public override void PersistSet(string key)
        {
            PersistKey(key);
        }

        public override void PersistList(string key)
        {
            PersistKey(key);
        }

        public override void AddRangeToSet(string key, IList<string> items)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (items.Count == 0)
            {
                return;
            }

            // Every item gets score 0, matching AddToSet without a score.
            var values = items.Select(x => new SortedSetEntry(x, 0d)).ToArray();
            _commands.Add(x => x.SortedSetAddAsync(key, values, CommandFlags.FireAndForget));
        }

        public override void RemoveSet(string key)
        {
            DeleteKey(key);
        }

        public override void SetJobParameter(string jobId, string name, string value)
        {
            if (jobId == null)
            {
                throw new ArgumentNullException("jobId");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // The value is not checked for null; the job must exist at commit unless it was
            // created in this transaction.
            _commands.Add(x => x.HashSetAsync("job:" + jobId, name, value, When.Always, CommandFlags.FireAndForget));
            _jobsRequired.Add(jobId);
        }

        /// <summary>
        /// Shared by RemoveHash and RemoveSet.
        /// </summary>
        private void DeleteKey([NotNull] string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            _commands.Add(x => x.KeyDeleteAsync(key, CommandFlags.FireAndForget));
        }

        private void PersistKey([NotNull] string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            _commands.Add(x => x.KeyPersistAsync(key, CommandFlags.FireAndForget));
        }

        private void ExpireKey([NotNull]string key, TimeSpan expireIn)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            _commands.Add(x => x.KeyExpireAsync(key, expireIn, CommandFlags.FireAndForget));
        }
    }
}
