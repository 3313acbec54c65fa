/*
 * Buffers storage writes as Redis command arrays and applies them in one Lua script call on
 * commit. Each public write method checks its arguments and appends one or more string arrays
 * through AddCommand, which groups them into batches. Methods that write to an existing job also
 * record its id as a condition. Commit serializes the owned lock names, the job id batches and the
 * command batches into Lua table chunks and passes them as script arguments. The script checks
 * that the connection's locks are still held and that the recorded jobs exist before it runs any
 * command, and locks taken through the transaction are disposed after Commit and on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Hangfire.Annotations;
using Hangfire.Common;
using Hangfire.Logging;
using Hangfire.States;
using Hangfire.Storage;
using StackExchange.Redis;

namespace Hangfire.Pro.Redis
{
    internal class RedisExperimentalTransaction : RedisTransactionBase
    {
        /// <summary>
        /// Job id conditions are grouped 1000 per script argument (100 × 10), and the script turns
        /// each group into one Lua table.
        /// </summary>
        private const int JobIdsBatchSize = 100 * SubCommandBatchSize;
        /// <summary>
        /// Up to 8000 commands (800 × 10) share one script argument, so a transaction with 8001
        /// commands produces two command arguments.
        /// </summary>
        private const int CommandBatchSize = 800 * SubCommandBatchSize;
        /// <summary>
        /// Upper bound on fields or members in each hdel, hmset or zadd command that the range
        /// methods below generate.
        /// </summary>
        private const int SubCommandBatchSize = 10;

        /// <summary>
        /// Lua chunk that evaluates to an empty table; it stands in for an empty collection so that
        /// loadstring in the script still yields a table.
        /// </summary>
        private static readonly RedisValue EmptyTable = "return {}";

        private readonly RedisConnection _connection;
        /// <summary>
        /// Set only after the script reports status 0; RedisFetchedJob reads it through Committed
        /// to skip its own queue removal.
        /// </summary>
        private bool _committed;
        private readonly ILog _logger = LogProvider.GetLogger(typeof(RedisExperimentalTransaction));

        /// <summary>
        /// Ids returned by CreateJob, kept out of the existence conditions because their hashes are
        /// only written when the commands run.
        /// </summary>
        private readonly SortedSet<string> _createdJobIds = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of jobs this transaction writes to; the set is sorted and deduplicated, so a job
        /// touched several times is checked once.
        /// </summary>
        private readonly SortedSet<string> _jobIdConditions = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Command batches in call order; each inner list becomes one script argument, and its
        /// arrays run in the same order inside the script.
        /// </summary>
        private readonly LinkedList<List<string[]>> _commands = new LinkedList<List<string[]>>();
        /// <summary>
        /// Locks taken through this transaction; only those that still own their lock at commit are
        /// named to the script for release.
        /// </summary>
        private readonly List<RedisConnection.DistributedLockWrapper> _acquiredLocks = new List<RedisConnection.DistributedLockWrapper>();

        /// <summary>
        /// The script expects KEYS[1] to be the prefix and any further keys to be lock names whose
        /// value must equal the connection id. ARGV holds the connection id, the channel prefix,
        /// the owned lock chunk and the count of job id chunks, then those chunks, then the command
        /// chunks. Job id chunks come before command chunks, so every existence check finishes
        /// before any command runs, and -1 or -2 leaves data untouched. Command errors are caught
        /// by pcall: at most 19 messages follow the status, and an unlink that errors is retried as
        /// del.
        /// </summary>
        private const string TransactionLuaScript = @"
if redis.replicate_commands~=nil then redis.replicate_commands() end
local prefix=KEYS[1]
local connId=ARGV[1]
local chPrefix=ARGV[2]
local tranLocks=loadstring(ARGV[3])()
local jobIdBlocks=ARGV[4]
local lastFixedArg=4
local function releaseLocks()
	for _, lid in ipairs(tranLocks) do
		if redis.call('get',prefix..lid)==connId then
			redis.call('publish',chPrefix..prefix..lid..':ev','')
			redis.call('del',prefix..lid)
		end
	end
end
-- Ensure all locks are still held
for i, lid in ipairs(KEYS) do
	if i > 1 and redis.call('get',lid)~=connId then releaseLocks();return {-1} end
end
local resp={0}
for i, entry in ipairs(ARGV) do
	-- Checking 'foreign key' constraints
	if (i>lastFixedArg) and (i<=lastFixedArg+jobIdBlocks) then
		local jobIds=loadstring(entry)()
		for _, jid in ipairs(jobIds) do
			if redis.call('hexists',prefix..'job:'..jid,'Type')==0 then releaseLocks();return {-2} end
		end
	end	
	-- Running all the commands, ignoring failed ones
	if i>lastFixedArg+jobIdBlocks then
		local commands=loadstring(entry)()
		for _, c in ipairs(commands) do
			if c[1]=='publish' then c[2]=chPrefix..prefix..c[2] else c[2]=prefix..c[2] end
			local r=redis.pcall(unpack(c))
			if type(r)=='table' and r['err']~=nil and c[1]=='unlink' then
				c[1]='del';r=redis.pcall(unpack(c))
			end
			if type(r)=='table' and r['err']~=nil and table.getn(resp)<20 then
				table.insert(resp,r['err']..' in the '..'`'..c[1]..'` command for key `'..c[2]..'`')
			end
		end
	end
end
releaseLocks()
return resp";

        public RedisExperimentalTransaction([NotNull] RedisConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        internal override bool Committed => _committed;

        public override void Dispose()
        {
            // Releases every lock taken through the transaction even when Commit was never called;
            // Commit also disposes them in its finally block.
            foreach (var x in _acquiredLocks) x.Dispose();
            base.Dispose();
        }

        public override void Commit()
        {
            // names of the locks owned by this transaction, released by the script
            var ownedLockNames = _acquiredLocks
                .Where(x => x.OwnsLock)
                .Select(x => x.Resource)
                .ToList();

            // blocks of job ids that should exist for the transaction to succeed
            var jobIdBlocks = new LinkedList<List<string>>();
            // Splits the sorted conditions into chunks of at most 1000; for example, 2500 ids give
            // chunks of 1000, 1000 and 500, and the count 3 is sent as the fourth argument.
            foreach (var jobId in _jobIdConditions)
            {
                if (jobIdBlocks.Count == 0 || jobIdBlocks.Last.Value.Count >= JobIdsBatchSize)
                {
                    jobIdBlocks.AddLast(new List<string>());
                }
                jobIdBlocks.Last.Value.Add(jobId);
            }

            // keys: prefix, then the names of the locks held by the connection
            var keys = new RedisKey[1 + _connection._acquiredLocks.Count];
            // The first key fills the prefix slot that the script reads as KEYS[1]; each key of
            // the connection's lock collection follows so the script can compare its value with
            // the connection id.
            keys[0] = "";
            var j = 1;
            foreach (var kvp in _connection._acquiredLocks) keys[j++] = kvp.Key;
            // Argument layout is four fixed values, then one chunk per job id batch, then one
            // chunk per command batch; the script finds the sections from the count in the fourth
            // position.
            var args = new RedisValue[4 + jobIdBlocks.Count + _commands.Count];
            var i = 0;
            args[i++] = _connection.ConnectionId;
            // A null channel prefix is replaced so that this argument is never null.
            args[i++] = (string)_connection.ConfigurationOptions.ChannelPrefix ?? String.Empty;
            args[i++] = SerializeCollectionOfString(ownedLockNames);
            args[i++] = jobIdBlocks.Count;
            foreach (var block in jobIdBlocks)
            {
                args[i++] = SerializeCollectionOfString(block);
            }
            foreach (var block in _commands)
            {
                args[i++] = SerializeCollectionOfStringArray(block);
            }

            try
            {
                // Runs all checks and commands in one script call; the script releases the owned
                // locks itself on every return path.
                var results = (string[])_connection.Database.ScriptEvaluate(TransactionLuaScript, keys, args, _connection.GetDefaultFlags());
                // Called right after the script returns, because by then the script has already
                // deleted the owned lock keys.
                foreach (var x in _acquiredLocks) x.TryReportReleased();
                if (results == null || results.Length == 0) throw new InvalidOperationException("Null or empty result returned by the transaction script");
                // Elements after the status are messages from failed commands; they are logged
                // together as one warning and do not stop the commit.
                if (results.Length > 1)
                {
                    var warnings = new List<InvalidOperationException>();
                    for (var k = 1; k < results.Length; k++)
                    {
                        warnings.Add(new InvalidOperationException(results[k]));
                    }
                    _logger.WarnException("Transaction committed successfully, but one or more commands failed to complete due to an error.", new AggregateException(warnings));
                }
                var status = results[0];
                // Status 0 means all checks passed and the commands ran; any other value throws
                // and leaves _committed false.
                if (!"0".Equals(status, StringComparison.OrdinalIgnoreCase))
                {
                    string cause;
                    switch (status)
                    {
                        case "-1": cause = "one or more of active distributed locks abandoned"; break;
                        case "-2": cause = "one or more required background jobs don't exist"; break;
                        default: cause = $"unknown failure type with code '{status ?? "(null)"}'"; break;
                    }
                    throw new InvalidOperationException($"Transaction discarded to prevent inconsistency: {cause}. Please ensure you are using the `noeviction` policy and not hitting memory limits.");
                }

                _committed = true;
            }
            finally
            {
                // Runs on success, on a failure status and on exceptions from ScriptEvaluate
                // alike.
                foreach (var x in _acquiredLocks) x.Dispose();
            }
        }

        public override void AcquireDistributedLock(string resource, TimeSpan timeout)
        {
            if (resource == null) throw new ArgumentNullException(nameof(resource));
            // The wrapper is only recorded here; Commit uses OwnsLock to decide whether its name
            // is passed to the script.
            var acquiredLock = new RedisConnection.DistributedLockWrapper(_connection, resource, timeout);
            _acquiredLocks.Add(acquiredLock);
        }

        public override string CreateJob(Job job, IDictionary<string, string> parameters, DateTime createdAt, TimeSpan expireIn)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));

            // The id is generated locally and recorded in _createdJobIds, so later calls on this
            // id in the same transaction add no existence condition.
            var jobId = Guid.NewGuid().ToString();
            var entries = RedisConnection.GetJobEntries(job, parameters, createdAt);
            // The command is hmset, then the key, then name and value pairs; 3 entries give an
            // array of 8.
            var hmsetArgs = new string[2 + entries.Length * 2];
            {
                var k = 0;
                hmsetArgs[k++] = "hmset";
                hmsetArgs[k++] = "job:" + jobId;
                foreach (var x in entries)
                {
                    hmsetArgs[k++] = x.Name;
                    hmsetArgs[k++] = x.Value;
                }
            }
            AddCommand(hmsetArgs);
            // Expiry is in whole seconds because the cast truncates, so 90.9 seconds becomes 90.
            AddCommand("expire", "job:" + jobId, ((int)expireIn.TotalSeconds).ToString(CultureInfo.InvariantCulture));
            _createdJobIds.Add(jobId);

            return jobId;
        }

        public override void ExpireJob(string jobId, TimeSpan expireIn)
        {
            if (jobId == null) throw new ArgumentNullException(nameof(jobId));

            // The same truncated seconds apply to the job hash, its history list and its state
            // hash.
            var expireInSec = ((int)expireIn.TotalSeconds).ToString(CultureInfo.InvariantCulture);
            AddCommand("expire", "job:" + jobId, expireInSec);
            AddCommand("expire", "job:" + jobId + ":history", expireInSec);
            AddCommand("expire", "job:" + jobId + ":state", expireInSec);
        }

        public override void PersistJob(string jobId)
        {
            if (jobId == null) throw new ArgumentNullException(nameof(jobId));

            AddCommand("persist", "job:" + jobId);
            AddCommand("persist", "job:" + jobId + ":history");
            AddCommand("persist", "job:" + jobId + ":state");
        }

        public override void SetJobState(string jobId, IState state)
        {
            if (jobId == null) throw new ArgumentNullException(nameof(jobId));
            if (state == null) throw new ArgumentNullException(nameof(state));

            // The collection initializer calls Add, so serialized data that already contains State
            // or CreatedAt throws ArgumentException.
            var stateData = new Dictionary<string, string>(state.SerializeData())
            {
                { "State", state.Name },
                { "CreatedAt", JobHelper.SerializeDateTime(DateTime.UtcNow) }
            };
            if (state.Reason != null) stateData.Add("Reason", state.Reason);

            // In the script these run in order: the State field on the job hash is set, the old
            // state hash is removed, and it is then rewritten with the new data, so no field from
            // a previous state remains.
            AddCommand("hset", "job:" + jobId, "State", state.Name);
            AddCommand("unlink", "job:" + jobId + ":state");
            if (stateData.Count > 0)
            {
                var hmsetArgs = new string[2 + stateData.Count * 2];
                {
                    var k = 0;
                    hmsetArgs[k++] = "hmset";
                    hmsetArgs[k++] = "job:" + jobId + ":state";
                    foreach (var x in stateData)
                    {
                        hmsetArgs[k++] = x.Key;
                        hmsetArgs[k++] = x.Value;
                    }
                }
                AddCommand(hmsetArgs);
            }
            AddJobStateInner(jobId, state);
            // Recorded so the script aborts with -2 if this job no longer exists, instead of
            // writing state keys for a missing job.
            AddJobIdCondition(jobId);
        }

        public override void SetJobParameter(string jobId, string name, string value)
        {
            if (jobId == null) throw new ArgumentNullException(nameof(jobId));
            if (name == null) throw new ArgumentNullException(nameof(name));

            // A null value removes the field instead of setting it.
            if (value != null)
            {
                AddCommand("hset", "job:" + jobId, name, value);
            }
            else
            {
                AddCommand("hdel", "job:" + jobId, name);
            }

            AddJobIdCondition(jobId);
        }

        public override void AddJobState(string jobId, IState state)
        {
            if (jobId == null) throw new ArgumentNullException(nameof(jobId));
            if (state == null) throw new ArgumentNullException(nameof(state));

            AddJobStateInner(jobId, state);
            AddJobIdCondition(jobId);
        }

        private void AddJobStateInner(string jobId, IState state)
        {
            var stateData = new Dictionary<string, string>(state.SerializeData())
            {
                { "State", state.Name },
                { "CreatedAt", JobHelper.SerializeDateTime(DateTime.UtcNow) }
            };
            if (!String.IsNullOrEmpty(state.Reason)) stateData.Add("Reason", state.Reason);

            // The newest entry is pushed to the head of the history list.
            AddCommand("lpush", "job:" + jobId + ":history", SerializationHelper.Serialize(stateData, SerializationOption.TypedInternal));
            // ltrim from 0 to N-1 keeps the N newest entries, so MaxStateHistoryLength 10 gives
            // the range 0 to 9; a configured value of zero or less falls back to the default.
            var maxStateHistoryLength = _connection.Options.MaxStateHistoryLength - 1;
            if (maxStateHistoryLength < 0) maxStateHistoryLength = RedisTransaction.DefaultMaxStateHistoryLength - 1;
            AddCommand("ltrim", "job:" + jobId + ":history", "0", maxStateHistoryLength.ToString(CultureInfo.InvariantCulture));
        }

        public override void AddToQueue(string queue, string jobId)
        {
            if (queue == null) throw new ArgumentNullException(nameof(queue));
            if (jobId == null) throw new ArgumentNullException(nameof(jobId));

            // Registers the queue name, pushes the id on the left end of its list and publishes on
            // the queue's events channel, which the script prefixes with the channel prefix and
            // the key prefix.
            AddCommand("sadd", "queues", queue);
            AddCommand("lpush", "queue:" + queue, jobId);
            AddCommand("publish", "queue:" + queue + ":events", "");
        }

        public override void RemoveFromQueue([NotNull] IFetchedJob fetchedJob)
        {
            if (fetchedJob is RedisFetchedJob redisJob)
            {
                // Count -1 removes one occurrence, scanning from the tail of the dequeued list.
                AddCommand("lrem", "queue:" + redisJob.Queue + ":dequeued", "-1", redisJob.JobId);
                AddCommand("hdel", "job:" + redisJob.JobId, "Fetched", "Checked");
                AddCommand("hdel", "job:" + redisJob.JobId + ":state", "Checked");
                // Links the fetched job to this transaction; once Commit succeeds, the job's own
                // RemoveFromQueue and Requeue return without touching Redis.
                redisJob.Transaction = this;
            }
            else
            {
                throw new ArgumentException($"Argument must be of type {typeof(RedisFetchedJob).FullName}", nameof(fetchedJob));
            }
        }

        public override void IncrementCounter([NotNull] string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            AddCommand("incr", key);
        }

        public override void IncrementCounter([NotNull] string key, TimeSpan expireIn)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            AddCommand("incr", key);
            AddCommand("expire", key, ((int)expireIn.TotalSeconds).ToString(CultureInfo.InvariantCulture));
        }

        public override void DecrementCounter([NotNull] string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            AddCommand("decr", key);
        }

        public override void DecrementCounter([NotNull] string key, TimeSpan expireIn)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            AddCommand("decr", key);
            AddCommand("expire", key, ((int)expireIn.TotalSeconds).ToString(CultureInfo.InvariantCulture));
        }

        public override void AddToSet(string key, string value)
        {
            // A plain set member is stored in a sorted set with score 0.
            AddToSet(key, value, 0.0D);
        }

        public override void AddToSet(string key, string value, double score)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (value == null) throw new ArgumentNullException(nameof(value));

            // The score is formatted with the invariant culture, so the decimal separator is a dot
            // whatever the thread culture.
            AddCommand("zadd", key, score.ToString(CultureInfo.InvariantCulture), value);
        }

        public override void RemoveFromSet(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (value == null) throw new ArgumentNullException(nameof(value));
            AddCommand("zrem", key, value);
        }

        public override void InsertToList(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (value == null) throw new ArgumentNullException(nameof(value));
            AddCommand("lpush", key, value);
        }

        public override void RemoveFromList(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (value == null) throw new ArgumentNullException(nameof(value));

            // Count 0 removes every occurrence of the value.
            AddCommand("lrem", key, "0", value);
        }

        public override void TrimList(string key, int keepStartingFrom, int keepEndingAt)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            AddCommand("ltrim", key, keepStartingFrom.ToString(CultureInfo.InvariantCulture), keepEndingAt.ToString(CultureInfo.InvariantCulture));
        }

        public override void SetRangeInHash(string key, IEnumerable<KeyValuePair<String, String>> keyValuePairs)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (keyValuePairs == null) throw new ArgumentNullException(nameof(keyValuePairs));

            // The helper's out arrays feed the hdel and hmset batches below.
            var values = RedisConnection.ExtractUpdatedAndDeletedFields(keyValuePairs, out var deletedFields, out var updatedEntries);

            // Nothing is queued when the helper returns no values.
            if (values.Count == 0) return;

            if (deletedFields.Length > 0)
            {
                var fieldsCount = deletedFields.Length;
                // j advances inside the inner loop, so each pass emits one hdel with at most 10
                // fields; 25 fields give hdel commands of 10, 10 and 5.
                for (var j = 0; j < fieldsCount;)
                {
                    var length = Math.Min(SubCommandBatchSize, fieldsCount - j);
                    var limit = j + length;
                    var args = new string[2 + length];
                    {
                        var i = 0;
                        args[i++] = "hdel";
                        args[i++] = key;
                        for (; j < limit; j++)
                            args[i++] = deletedFields[j];
                    }
                    AddCommand(args);
                }
            }
            if (updatedEntries.Length > 0)
            {
                var entriesCount = updatedEntries.Length;
                // Updates are batched the same way: each hmset carries at most 10 name and value
                // pairs, so its array is 2 + 2 × length long.
                for (var j = 0; j < entriesCount;)
                {
                    var length = Math.Min(SubCommandBatchSize, entriesCount - j);
                    var limit = j + length;
                    var args = new string[2 + length * 2];
                    {
                        var i = 0;
                        args[i++] = "hmset";
                        args[i++] = key;
                        for (; j < limit; j++)
                        {
                            var p = updatedEntries[j];
                            args[i++] = p.Name;
                            args[i++] = p.Value;
                        }
                    }
                    AddCommand(args);
                }
            }
        }

        public override void RemoveHash(string key)
        {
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
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (items == null) throw new ArgumentNullException(nameof(items));

            var itemsCount = items.Count;
            // Members are added with score 0 in zadd commands of at most 10; 23 items give
            // commands of 10, 10 and 3, and an empty list adds nothing.
            for (var i = 0; i < itemsCount;)
            {
                var length = Math.Min(SubCommandBatchSize, itemsCount - i);
                var limit = i + length;
                var args = new string[2 + length * 2];
                {
                    var k = 0;
                    args[k++] = "zadd";
                    args[k++] = key;
                    for (; i < limit; i++)
                    {
                        args[k++] = "0";
                        args[k++] = items[i];
                    }
                }
                AddCommand(args);
            }
        }

        public override void RemoveSet(string key)
        {
            DeleteKey(key);
        }

        private void DeleteKey([NotNull] string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            // The script retries unlink as del when unlink returns an error.
            AddCommand("unlink", key);
        }

        private void PersistKey([NotNull] string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            AddCommand("persist", key);
        }

        private void ExpireKey([NotNull] string key, TimeSpan expireIn)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            AddCommand("expire", key, ((int)expireIn.TotalSeconds).ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Only CreateJob fills _createdJobIds, so ids it returned are skipped; otherwise the
        /// script would fail with -2 because their hashes do not exist yet.
        /// </summary>
        private void AddJobIdCondition(string jobId)
        {
            // ignore job ids of jobs created in the same transaction
            if (!_createdJobIds.Contains(jobId))
            {
                _jobIdConditions.Add(jobId);
            }
        }
        /// <summary>
        /// Produces a chunk such as return {'a','b'} for a list of lock names or job ids.
        /// </summary>
        private static RedisValue SerializeCollectionOfString<TCollection>(TCollection collection) where TCollection : ICollection<string>
        {
            return SerializeTable<TCollection, string>(collection, (builder, x) => SerializeCollection<TCollection, string>(builder, x, SerializeString));
        }
        /// <summary>
        /// Produces a nested chunk; the commands [hset, k, f, v] and [incr, c] become return
        /// {{'hset','k','f','v'},{'incr','c'}}.
        /// </summary>
        private static RedisValue SerializeCollectionOfStringArray<TCollection>(TCollection collection) where TCollection : ICollection<string[]>
        {
            return SerializeTable<TCollection, string[]>(collection, (builder, y) => SerializeCollection<TCollection, string[]>(builder, y, (x, item, comma) =>
            {
                SerializeCollection<string[], string>(x, item, SerializeString, comma);
            }));
        }
        /// <summary>
        /// Returns the chunk as UTF-8 bytes so non-ASCII text reaches the script unchanged; empty
        /// collections reuse EmptyTable.
        /// </summary>
        private static RedisValue SerializeTable<TCollection, TItem>(TCollection collection, Action<StringBuilder, TCollection> collectionSerializer) where TCollection : ICollection<TItem>
        {
            if (collection.Count == 0) return EmptyTable;
            var s = new StringBuilder("return ");
            collectionSerializer(s, collection);
            return Encoding.UTF8.GetBytes(s.ToString());
        }
        private static void SerializeCollection<TCollection, T>(StringBuilder sb, TCollection collection, Action<StringBuilder, T, bool> itemSerializer, bool leadingComma = false) where TCollection : ICollection<T>
        {
            // leadingComma is true for each nested table after the first, so the tables are
            // separated by commas.
            if (leadingComma) sb.Append(",{");
            else sb.Append('{');
            var position = 0;
            foreach (T x in collection)
            {
                // position++ > 0 is false only for the first item, so commas go between items and
                // never before the first.
                itemSerializer(sb, x, (position++ > 0));
            }
            sb.Append('}');
        }
        private static void SerializeString(StringBuilder sb, string str, bool leadingComma = false)
        {
            // Writes a single-quoted Lua string literal, escaping quote, backslash, newline and
            // carriage return so the chunk parses and the text round-trips; for example, it's
            // becomes 'it\'s'.
            if (leadingComma) sb.Append(",'");
            else sb.Append('\'');
            foreach (var c in str)
            {
                if (c == '\'') sb.Append(@"\'");
                else if (c == '\\') sb.Append(@"\\");
                else if (c == '\n') sb.Append(@"\n");
                else if (c == '\r') sb.Append(@"\r");
                else sb.Append(c);
            }
            sb.Append('\'');
        }
        private void AddCommand(string arg1, string arg2)
        {
            AddCommand(new[] { arg1, arg2 });
        }
        private void AddCommand(string arg1, string arg2, string arg3)
        {
            AddCommand(new[] { arg1, arg2, arg3 });
        }
        private void AddCommand(string arg1, string arg2, string arg3, string arg4)
        {
            AddCommand(new[] { arg1, arg2, arg3, arg4 });
        }
        private void AddCommand(string[] command)
        {
            // Starts a new batch when none exists or when the last one holds 8000 commands, which
            // keeps each script argument bounded.
            if (_commands.Count == 0 || _commands.Last.Value.Count >= CommandBatchSize)
            {
                _commands.AddLast(new List<string[]>(16));
            }
            _commands.Last.Value.Add(command);
        }
    }
}
