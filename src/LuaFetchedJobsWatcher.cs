/*
 * Performs the fetched-job sweep as one Lua script per queue, so the checks and the requeue or
 * eviction of every job in a queue's dequeued list run atomically inside Redis. Execute takes one
 * lock that covers all queues and reads Redis server time once. It then runs the script for each
 * queue with the queue name, that time as a timestamp and InvisibilityTimeout in whole seconds.
 * The script returns pairs of a job id and a reason code, and each pair is logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Hangfire.Common;
using Hangfire.Logging;
using Hangfire.Server;
using StackExchange.Redis;

namespace Hangfire.Pro.Redis
{
    internal sealed class LuaFetchedJobsWatcher : IServerComponent
    {
        private readonly RedisStorage _storage;
        private readonly FetchedJobsWatcherOptions _options;
        private readonly ILog _logger = LogProvider.For<LuaFetchedJobsWatcher>();

        /// <summary>
        /// Negative codes mean the job was removed from the dequeued list, and non-negative codes
        /// mean it was pushed back onto the queue.
        /// </summary>
        private static readonly Dictionary<int, string> RequeueReasons = new Dictionary<int, string>
        {
            [-2] = "it is in a final state",
            [-1] = "it has been expired",
            [0] = "its server is inactive",
            [1] = "InvisibilityTimeout exceeded"
        };

        public LuaFetchedJobsWatcher(RedisStorage storage)
            : this(storage, new FetchedJobsWatcherOptions())
        {
        }

        public LuaFetchedJobsWatcher(RedisStorage storage, FetchedJobsWatcherOptions options)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public void Execute(CancellationToken cancellationToken)
        {
            try
            {
                using (var connection = (RedisConnection)_storage.GetConnection())
                using (connection.AcquireDistributedLock("queues:dequeued:lock", _options.FetchedLockTimeout))
                {
                    var database = connection.DatabaseFactory();

                    var queues = database.SetMembers("queues").ToStringArray();

                    if (!connection.TryGetServerTime(out var now, out var message))
                    {
                        _logger.Warn("Couldn't get current time from Redis: " + message + ". Jobs will be not checked for Invisibility Timeout.");
                        return;
                    }

                    foreach (var queue in queues)
                    {
                        // The script's single key is used as the prefix for every key it builds. A
                        // Processing job is requeued only when its server is missing from
                        // "servers". A missing state and the Succeeded or Deleted states are
                        // removed at once. Any other state is stamped with LastCheck and requeued
                        // when now exceeds LastCheck plus the timeout. For example, with LastCheck
                        // 700 and a timeout of 300, now=1000 keeps the job and now=1060 requeues
                        // it. A Processing job on a live server is left untouched.
                        const string script = @"
if redis.replicate_commands~=nil then redis.replicate_commands() end
local prefix=KEYS[1]
local queue, now, timeout=ARGV[1], ARGV[2], ARGV[3]
local queueKey=prefix..'queue:'..queue
local dequeuedKey,queueEventsKey=queueKey..':dequeued', queueKey..':events'

local dequeuedIds=redis.call('lrange',prefix..'queue:'..queue..':dequeued',0,-1)
local detected,processed={},{}

local function remove(jobKey,jobStateKey,jid)
	redis.call('lrem',dequeuedKey,0,jid)
	redis.call('hdel',jobStateKey,'LastCheck','Checked')
	redis.call('hdel',jobKey,'Checked','Fetched')
end

local function requeue(jobKey,jobStateKey,jid,reason)
	redis.call('rpush',queueKey,jid)
	redis.call('publish',queueEventsKey,'')
	remove(jobKey,jobStateKey,jid)
end

for _, jid in ipairs(dequeuedIds) do
if not processed[jid] then
	local jobKey,jobStateKey=prefix..'job:'..jid,prefix..'job:'..jid..':state'
	local data=redis.call('hmget',jobStateKey,'State','ServerId','LastCheck','Requeued')
	local state, serverId, lastCheck, requeued=data[1], data[2], data[3], data[4]

	if state=='Processing' and serverId and not requeued then
		if redis.call('sismember',prefix..'servers',serverId)==0 then
			redis.call('hset',jobStateKey,'Requeued','true')
			requeue(jobKey,jobStateKey,jid)
			table.insert(detected,{jid,0})
		end
	elseif not state then
		remove(jobKey,jobStateKey,jid)
		table.insert(detected,{jid,-1})
	elseif state=='Succeeded' or state=='Deleted' then
		remove(jobKey,jobStateKey,jid)
		table.insert(detected,{jid,-2})
	else
		if not lastCheck then redis.call('hset',jobStateKey,'LastCheck',now)
		else
			if tonumber(now) > tonumber(lastCheck) + tonumber(timeout) then
				requeue(jobKey,jobStateKey,jid)
				table.insert(detected,{jid,1})
			end
		end
	end
	processed[jid]=true
end
end
return detected";

                        var redisResults = (RedisResult[])database.ScriptEvaluate(
                            script,
                            new RedisKey[] { "" },
                            new RedisValue[] { queue, JobHelper.ToTimestamp(now), (int) _options.InvisibilityTimeout.TotalSeconds });

                        foreach (var value in redisResults)
                        {
                            // Each element is a two-item array holding the job id and the reason
                            // code.
                            var result = (RedisResult[])value;
                            var jobId = (string)result[0];
                            var code = (int)result[1];

                            // A code that is not in the table is logged with a generic reason
                            // instead of throwing.
                            var reason = RequeueReasons.TryGetValue(code, out var msg)
                                ? msg
                                : "Unknown reason";
                            _logger.Warn(code >= 0
                                ? $"Background job '{jobId}' re-queued to the queue '{queue}': {reason}"
                                : $"Background job '{jobId}' evicted from the queue '{queue}': {reason}");
                        }

                        if (redisResults.Length == 0)
                        {
                            _logger.Debug($"No faulted jobs were found in the '{queue}' queue");
                        }
                    }
                }
            }
            catch (Exception ex) when (ex.GetType().Name.Equals("DistributedLockTimeoutException", StringComparison.Ordinal))
            {
                _logger.DebugException("Could not process fetched jobs due to an exception", ex);
            }
            // The wait runs after the lock and connection are released, and it returns at once if
            // cancellation has already been requested.
            cancellationToken.Wait(_options.SleepTimeout);
        }
    }
}
