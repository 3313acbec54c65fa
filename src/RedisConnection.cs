/*
 * Implements Hangfire's storage connection on Redis. Jobs live in hashes under "job:{id}", queues
 * are lists, servers are a set plus per-server hashes, and Hangfire "sets" are Redis sorted sets.
 * FetchNextJob first pops with RPOPLPUSH into a ":dequeued" list. If that finds nothing, it
 * subscribes to per-queue event channels and waits, gated by a static semaphore per database
 * factory and queue set. DistributedLockWrapper records each held lock in _acquiredLocks and pins
 * _dedicatedConnection, so work under a lock shares one IDatabase. While any lock is held,
 * ExecuteTransaction requires every lock key to still hold ConnectionId. Heartbeat depends on
 * AnnounceServer having stored the server's context in the static ServerContexts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using Hangfire.Annotations;
using Hangfire.Common;
using Hangfire.Logging;
using Hangfire.Server;
using Hangfire.Storage;
using StackExchange.Redis;

namespace Hangfire.Pro.Redis
{
	/// <summary>
	/// Per-instance state is the lock table and the pinned database; the static dictionaries below
	/// are shared by every instance in the process.
	/// </summary>
	internal sealed class RedisConnection : JobStorageConnection
	{
		/// <summary>
		/// Idle interval after which the subscription loop sends a PING on the subscriber
		/// connection, so that a silently dead connection is noticed.
		/// </summary>
		internal static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
		
		/// <summary>
		/// Keyed by the factory delegate plus the sorted queue list. Fetchers using the same
		/// factory and the same queue set therefore take turns in the subscription-based fetch,
		/// while different queue sets proceed independently. This class adds entries and does not
		/// remove them.
		/// </summary>
		private static readonly ConcurrentDictionary<Tuple<Func<IDatabase>, string>, SemaphoreSlim> Semaphores
			= new ConcurrentDictionary<Tuple<Func<IDatabase>, string>, SemaphoreSlim>();
		
		/// <summary>
		/// AnnounceServer fills this, Heartbeat reads it and the public RemoveServer clears it.
		/// Because it is static, a heartbeat sent through any connection instance finds the context
		/// announced through another.
		/// </summary>
		internal static readonly ConcurrentDictionary<string, ServerContext> ServerContexts = new ConcurrentDictionary<string, ServerContext>();
		
		/// <summary>
		/// Doubles as the pause between polls while the subscriber is disconnected and as the
		/// WaitAny timeout, after which connection, ping and explicit-fetch checks run.
		/// </summary>
		private static readonly TimeSpan SubscriptionCheckInterval = TimeSpan.FromMilliseconds(500);
		/// <summary>
		/// While subscribed and idle, a plain fetch is forced this often, so a job still gets
		/// picked up if its event notification was lost.
		/// </summary>
		private static readonly TimeSpan SubscriptionExplicitFetchingInterval = TimeSpan.FromSeconds(60);

		/// <summary>
		/// Given a multiplexer, returns false when it should no longer be used. A false result ends
		/// the subscription loops and is also handed to each RedisDistributedLock.
		/// </summary>
		private readonly Func<IConnectionMultiplexer, bool> _isActiveFunc;
		
		/// <summary>
		/// Set by the first DistributedLockWrapper and cleared when the last lock goes away or on
		/// Dispose. While it is set, Database returns it instead of calling the factory.
		/// </summary>
		internal IDatabase _dedicatedConnection;
		/// <summary>
		/// Maps resource name to the lock this connection owns. A non-zero count makes
		/// SetJobParameter and SetRangeInHash go through a transaction, and ExecuteTransaction adds
		/// one condition per entry.
		/// </summary>
		internal readonly Dictionary<string, IDisposable> _acquiredLocks = new Dictionary<string, IDisposable>();

		public RedisConnection(
			[NotNull] Func<IDatabase> databaseFactory,
			[NotNull] Func<ISubscriber> subscriberFactory,
			[NotNull] Func<IConnectionMultiplexer, bool> isActiveFunc,
			[NotNull] ILockExtender lockExtender,
			[NotNull] RedisStorageOptions options,
			[NotNull] ConfigurationOptions configurationOptions)
		{
			_isActiveFunc = isActiveFunc ?? throw new ArgumentNullException(nameof(isActiveFunc));
			DatabaseFactory = databaseFactory ?? throw new ArgumentNullException(nameof(databaseFactory));
			SubscriberFactory = subscriberFactory ?? throw new ArgumentNullException(nameof(subscriberFactory));
			LockExtender = lockExtender ?? throw new ArgumentNullException(nameof(lockExtender));
			Options = options ?? throw new ArgumentNullException(nameof(options));
			ConfigurationOptions = configurationOptions ?? throw new ArgumentNullException(nameof(configurationOptions));

			// The "N" format gives 32 hex digits without hyphens. The same value is the token
			// written into lock keys and the value of the remove-inactive ticket.
			ConnectionId = Guid.NewGuid().ToString("N");
		}

		public Func<IDatabase> DatabaseFactory { get; }
		public Func<ISubscriber> SubscriberFactory { get; }
		public ILockExtender LockExtender { get; }
		public RedisStorageOptions Options { get; }
		public ConfigurationOptions ConfigurationOptions { get; }
		
		internal string ConnectionId { get; }

		/// <summary>
		/// Every call goes to the factory unless a lock has pinned a dedicated database.
		/// </summary>
		internal IDatabase Database => _dedicatedConnection ?? DatabaseFactory();

		public override void Dispose()
		{
			// Disposes the lock objects directly rather than their wrappers, so the dictionary is
			// not modified while it is being enumerated.
			foreach (var kvp in _acquiredLocks)
			{
				kvp.Value.Dispose();
			}

			_dedicatedConnection = null;

			base.Dispose();
		}

		/// <summary>
		/// The transaction type comes from CreateTransaction, so the options chosen there also
		/// apply to writes requested by Hangfire.
		/// </summary>
		public override IWriteOnlyTransaction CreateWriteTransaction() => CreateTransaction();
		
		public override IDisposable AcquireDistributedLock(string resource, TimeSpan timeout)
		{
			if (resource == null) throw new ArgumentNullException(nameof(resource));
			// Re-entrant per connection. A second call for a resource already held returns a
			// wrapper that owns nothing, and disposing that wrapper releases nothing.
			return new DistributedLockWrapper(this, resource, timeout);
		}

		public override string CreateExpiredJob(Job job, IDictionary<string, string> parameters, DateTime createdAt, TimeSpan expireIn)
		{
			if (job == null) throw new ArgumentNullException(nameof(job));
			if (parameters == null) throw new ArgumentNullException(nameof(parameters));

			string jobId;
			bool createWithId;

			// An "OverriddenId" parameter fixes the job id. Its value is deserialized as a Guid
			// and rendered in the default hyphenated form. The parameter itself is still stored as
			// a hash field, because GetJobEntries keeps every non-null parameter.
			if (parameters.TryGetValue("OverriddenId", out jobId))
			{
				jobId = SerializationHelper.Deserialize<Guid>(jobId).ToString();
				createWithId = true;
			}
			else
			{
				jobId = Guid.NewGuid().ToString();
				createWithId = false;
			}
			

			// Unlike SetJobParameter, this transaction runs on Database directly rather than
			// through ExecuteTransaction, so held locks add no conditions here.
			var entries = GetJobEntries(job, parameters, createdAt);

			var tx = Database.CreateTransaction();
			// Fire-and-forget inside the transaction: the individual results are not observed, and
			// Execute's boolean is the only outcome.
			tx.HashSetAsync("job:" + jobId, entries, CommandFlags.FireAndForget);
			tx.KeyExpireAsync("job:" + jobId, expireIn, CommandFlags.FireAndForget);

			if (createWithId)
			{
				// With a fixed id, an existing job hash makes the condition fail. Execute then
				// returns false, nothing is written, and the method returns null instead of
				// overwriting the job.
				tx.AddCondition(Condition.KeyNotExists("job:" + jobId));
			}

			var status = tx.Execute(GetDefaultFlags());
			return status ? jobId : null;
		}
		
		/// <summary>
		/// Loops until a job is found or cancellation is requested. A null result from the
		/// subscription path, such as after a connection failure, simply starts another round with
		/// a fresh simple fetch.
		/// </summary>
		public override IFetchedJob FetchNextJob([NotNull] string[] queues, CancellationToken cancellationToken)
		{
			if (queues == null) throw new ArgumentNullException(nameof(queues));
			if (queues.Length == 0) throw new ArgumentException("Queue array must be non-empty.", nameof(queues));
			
			IFetchedJob fetchedJob = null;

			while (!cancellationToken.IsCancellationRequested)
			{
				if (!Options.DisableSimpleFetch)
				{
					fetchedJob = TrySimpleFetch(queues, cancellationToken);
					if (fetchedJob != null) break;
				}

				// The order of queues does not matter for the semaphore key:
				// {"default","critical"} and {"critical","default"} both give "critical;default".
				string queueEnumerationKey = string.Join(";", queues.OrderBy(x => x, StringComparer.Ordinal));

				SemaphoreSlim gate = Options.DisableFetchSemaphores 
					? null : Semaphores.GetOrAdd(Tuple.Create(DatabaseFactory, queueEnumerationKey), _ => new SemaphoreSlim(1));

				try
				{
					// Throws OperationCanceledException if the token is cancelled while waiting
					// for the gate.
					gate?.Wait(cancellationToken);
					
					fetchedJob = TrySubscriptionBasedFetch(queues, cancellationToken);
				}
				finally
				{
					if (gate?.CurrentCount == 0) gate.Release();
				}

				if (fetchedJob != null) break;
			}
			
			// The loop ends without a job only when cancellation was requested, so callers get an
			// OperationCanceledException rather than a null job.
			cancellationToken.ThrowIfCancellationRequested();
			return fetchedJob;
		}

		public override void SetJobParameter(string id, string name, string value)
		{
			if (id == null) throw new ArgumentNullException(nameof(id));
			if (name == null) throw new ArgumentNullException(nameof(name));

			// With no locks held, a single HSET is enough. Under a lock, the write goes through a
			// transaction object from CreateTransaction, on the same path as the other writes made
			// while holding it.
			if (_acquiredLocks.Count == 0)
			{
				Database.HashSet("job:" + id, name, value, When.Always, GetDefaultFlags());
			}
			else
			{
				var tx = CreateTransaction();
				tx.SetJobParameter(id, name, value);
				tx.Commit();
			}
		}

		public override string GetJobParameter(string id, string name)
		{
			if (id == null) throw new ArgumentNullException(nameof(id));
			if (name == null) throw new ArgumentNullException(nameof(name));

			// A missing hash or field converts to a null string.
			return Database.HashGet("job:" + id, name, GetDefaultFlags());
		}

		public override JobData GetJobData(string jobId)
		{
			if (jobId == null) throw new ArgumentNullException(nameof(jobId));
			
			// A missing key yields an empty hash, so an expired or deleted job returns null.
			var values = Database.HashGetAll("job:" + jobId, GetDefaultFlags()).ToStringDictionary();
			if (values == null || values.Count == 0)
			{
				return null;
			}

			values.TryGetValue("Type", out var type);
			values.TryGetValue("Method", out var method);
			values.TryGetValue("ParameterTypes", out var parameterTypes);
			values.TryGetValue("Arguments", out var arguments);
			values.TryGetValue("HX-Queue", out var queue);
			values.TryGetValue("State", out var state);
			values.TryGetValue("CreatedAt", out var createdAt);

			// A hash that has fields but no "Type" produces a JobData that carries only the state
			// and a load exception, not a null result.
			if (type == null)
			{
				return new JobData
				{
					LoadException = new JobLoadException(
						"Could not load the job. See inner exception for the details.",
						new InvalidOperationException("Type and method data is missing, job has expired or removed prior to its execution")),
					State = state
				};
			}

			var invocationData = new InvocationData(type, method, parameterTypes, arguments, queue);

			Job job = null;
			JobLoadException loadException = null;

			try
			{
				// Deserialization failures are returned in LoadException rather than thrown, so
				// callers still get the state and parameters.
				job = invocationData.DeserializeJob();
			}
			catch (JobLoadException ex)
			{
				loadException = ex;
			}

			// Once the fixed fields are removed, only job parameters remain, and those become
			// ParametersSnapshot.
			values.Remove("Type");
			values.Remove("Method");
			values.Remove("ParameterTypes");
			values.Remove("Arguments");
			values.Remove("State");
			values.Remove("HX-Queue");
			values.Remove("CreatedAt");

			return new JobData
			{
				Job = job,
				CreatedAt = JobHelper.DeserializeDateTime(createdAt),
				State = state,
				LoadException = loadException,
				ParametersSnapshot = values
			};
		}

		public override StateData GetStateData(string jobId)
		{
			if (jobId == null) throw new ArgumentNullException(nameof(jobId));
			
			// State details live in a separate hash, "job:{id}:state". A missing hash gives an
			// empty dictionary and a null result.
			var values = Database.HashGetAll($"job:{jobId}:state", GetDefaultFlags()).ToStringDictionary();
			if (values.Count == 0) return null;

			var data = new Dictionary<string, string>(values);
			data.Remove("State");
			data.Remove("Reason");

			return new StateData
			{
				Name = values["State"],
				Reason = values.TryGetValue("Reason", out string reason) ? reason : null,
				Data = data
			};
		}
		
		/// <summary>
		/// Timestamps come from the Redis server's clock, so heartbeats written by different
		/// machines are compared against a single clock in RemoveTimedOutServers.
		/// </summary>
		public override void AnnounceServer(string serverId, ServerContext context)
		{
			if (serverId == null) throw new ArgumentNullException(nameof(serverId));
			if (context == null) throw new ArgumentNullException(nameof(context));

			DateTime now;
			string reason;

			if (!TryGetServerTime(out now, out reason))
			{
				throw new InvalidOperationException("Unable to retrieve current time from Redis: " + reason + ". Server will not be announced.");
			}
			
			// Uses the factory directly, so server bookkeeping never runs on a lock's pinned
			// connection.
			var tx = DatabaseFactory().CreateTransaction();
			tx.SetAddAsync("servers", serverId, flags: CommandFlags.FireAndForget);
			tx.HashSetAsync("server:" + serverId, new[]
			{
				new HashEntry("WorkerCount", context.WorkerCount.ToString(CultureInfo.InvariantCulture)),
				new HashEntry("StartedAt", JobHelper.SerializeDateTime(now)),
				new HashEntry("Heartbeat", JobHelper.SerializeDateTime(now))
			}, CommandFlags.FireAndForget);
			// RPUSH keeps the queue order given in the context.
			tx.ListRightPushAsync("server:" + serverId + ":queues",
				context.Queues.Select(x => (RedisValue) x).ToArray(), flags: CommandFlags.FireAndForget);
			tx.Execute(GetDefaultFlags());
			
			// Stored only after the Redis transaction has run, so a failing Execute leaves no
			// context for Heartbeat to use.
			ServerContexts.AddOrUpdate(serverId, context, (_, _) => context);
		}

		public override void RemoveServer(string serverId)
		{
			if (serverId == null) throw new ArgumentNullException(nameof(serverId));
			try
			{
				// A null heartbeat condition makes the removal script unconditional.
				RemoveServer(serverId, null);
			}
			finally
			{
				// The local context is dropped even if the Redis call throws.
				ServerContexts.TryRemove(serverId, out _);
			}
		}

		public override void Heartbeat(string serverId)
		{
			if (serverId == null) throw new ArgumentNullException(nameof(serverId));

			// Throws KeyNotFoundException unless AnnounceServer ran for this id in this process.
			var serverContext = ServerContexts[serverId];

			DateTime now;
			string reason;

			if (!TryGetServerTime(out now, out reason))
			{
				throw new InvalidOperationException("Unable to retrieve current time from Redis: " + reason + ". Heartbeat will not be sent.");
			}

			var tx = DatabaseFactory().CreateTransaction();
			// Re-adding to "servers" and rewriting the hash brings back a server that the watchdog
			// removed while it was still alive.
			tx.SetAddAsync("servers", serverId, flags: CommandFlags.FireAndForget);
			tx.HashSetAsync("server:" + serverId, new[]
			{
				new HashEntry("WorkerCount", serverContext.WorkerCount.ToString(CultureInfo.InvariantCulture)),
				new HashEntry("Heartbeat", JobHelper.SerializeDateTime(now))
			}, CommandFlags.FireAndForget);
			// HSETNX semantics: StartedAt is written only when the field is missing, so an
			// existing start time is kept.
			tx.HashSetAsync("server:" + serverId, "StartedAt", JobHelper.SerializeDateTime(now), When.NotExists, CommandFlags.FireAndForget);
			// Delete then push inside one transaction replaces the stored queue list with the
			// context's current queues in a single step.
			tx.KeyDeleteAsync("server:" + serverId + ":queues", flags: CommandFlags.FireAndForget);
			tx.ListRightPushAsync("server:" + serverId + ":queues", serverContext.Queues.Select(x => (RedisValue)x).ToArray(), flags: CommandFlags.FireAndForget);
			tx.Execute(GetDefaultFlags());
		}

		public override int RemoveTimedOutServers(TimeSpan timeOut)
		{
			try
			{
				// SET NX with a 5-minute expiry: after one connection takes the ticket, every
				// other caller returns 0 until the key expires.
				if (!Database.StringSet("servers:remove-inactive-ticket", ConnectionId, expiry: TimeSpan.FromMinutes(5), when: When.NotExists, flags: GetDefaultFlags()))
				{
					return 0;
				}
				
				// Waits at most one second for the lock. A TimeoutException from here or from any
				// Redis call below is caught at the end and reported as 0.
				using (AcquireDistributedLock("servers:remove-inactive-lock", TimeSpan.FromSeconds(1)))
				{
					var serverNames = DatabaseFactory().SetMembers("servers", GetDefaultFlags()).ToStringArray();
					var heartbeats = new Dictionary<string, Tuple<DateTime?, DateTime?, string>>();

					var pipe = DatabaseFactory().CreatePipeline();
					
					foreach (var serverId in serverNames)
					{
						// Item1 is StartedAt and Item2 is Heartbeat, both parsed. Item3 keeps the
						// raw Heartbeat string for the conditional delete.
						pipe.Add(x => x.HashGetAsync("server:" + serverId, new RedisValue[] {"StartedAt", "Heartbeat"}, GetDefaultFlags()),
							x => heartbeats.Add(serverId,
								new Tuple<DateTime?, DateTime?, string>(
									JobHelper.DeserializeNullableDateTime(x.Result[0]),
									JobHelper.DeserializeNullableDateTime(x.Result[1]),
									x.Result[1]
								)));
					}

					// All queued HGETs are sent together, and the callbacks fill heartbeats.
					pipe.Execute();
					

					// The current time is read after the heartbeats.
					if (!TryGetServerTime(out var now, out var reason))
					{
						throw new InvalidOperationException("Unable to retrieve current time from Redis: " + reason + ". Timed out servers will not be removed.");
					}

					int removedServerCount = 0;
					var logger = LogProvider.GetLogger("Hangfire.Server.ServerWatchdog");

					foreach (var heartbeat in heartbeats)
					{
						// Takes the later of StartedAt and Heartbeat, with a missing value counted
						// as tick 0. For example, StartedAt 10:00, Heartbeat 10:05 and a 5-minute
						// timeout mean removal once now is past 10:10. A server with neither field
						// gets DateTime.MinValue and is removed.
						var maxTime = new DateTime(
							Math.Max(heartbeat.Value.Item1?.Ticks ?? 0, heartbeat.Value.Item2?.Ticks ?? 0),
							DateTimeKind.Utc);

						if (now > maxTime.Add(timeOut))
						{
							logger.Warn($"Removing server '{heartbeat.Key}', because its ServerTimeout is exceeded...");
							// Passing the raw heartbeat makes the script skip a server whose
							// heartbeat changed after it was read. A missing heartbeat converts to
							// null and makes the delete unconditional.
							RemoveServer(heartbeat.Key, heartbeat.Value.Item3);
							removedServerCount++;
						}
					}

					return removedServerCount;
				}
			}
			catch (TimeoutException)
			{
				// Something is wrong, but we should not break other instances from processing background processes
				return 0;
			}
		}
		
		public override DateTime GetUtcDateTime()
		{
			// Returns the Redis server's TIME, not the local clock.
			if (!TryGetServerTime(out var now, out var reason))
			{
				throw new InvalidOperationException("Unable to retrieve current time from Redis: " + reason + ".");
			}

			return now;
		}

		public override HashSet<string> GetAllItemsFromSet(string key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			// Hangfire sets are sorted sets; ranks 0 through -1 cover every member, returned in
			// ascending score order before going into the HashSet.
			return new HashSet<string>(Database.SortedSetRangeByRank(key, 0, -1, Order.Ascending, GetDefaultFlags()).ToStringArray());
		}

		public override string GetFirstByLowestScoreFromSet(string key, double fromScore, double toScore)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			// Skip 0, take 1 returns the member with the lowest score in range. On an empty
			// result, FirstOrDefault gives a null RedisValue, which converts to a null string.
			return Database.SortedSetRangeByScore(key, fromScore, toScore, Exclude.None, Order.Ascending, 0, 1, GetDefaultFlags()).FirstOrDefault();
		}

		public override List<string> GetFirstByLowestScoreFromSet(string key, double fromScore, double toScore, int count)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			// Skip 0, take count, in ascending score order.
			return Database.SortedSetRangeByScore(key, fromScore, toScore, Exclude.None, Order.Ascending, 0, count, GetDefaultFlags()).ToStringArray().ToList();
		}

		public override void SetRangeInHash(string key, IEnumerable<KeyValuePair<string, string>> keyValuePairs)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (keyValuePairs == null) throw new ArgumentNullException(nameof(keyValuePairs));

			// Fields with a null value are deletions and the others are updates. Repeated keys
			// collapse, with the last value winning.
			var values = ExtractUpdatedAndDeletedFields(keyValuePairs, out var deletedFields, out var updatedFields);
			
			// When nothing is left to change, no command is sent.
			if (values.Count == 0)
			{
				return;
			}

			if (_acquiredLocks.Count == 0)
			{
				// Without locks these are two separate commands, deletes first, rather than one
				// atomic step.
				Database.HashDelete(key, deletedFields, GetDefaultFlags());
				Database.HashSet(key, updatedFields, GetDefaultFlags());
			}
			else
			{
				var tx = CreateTransaction();
				// Receives the collapsed dictionary, not the raw sequence, so a lazy input is not
				// enumerated a second time.
				tx.SetRangeInHash(key, values);
				tx.Commit();
			}
		}
		
		public override Dictionary<string, string> GetAllEntriesFromHash(string key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			
			var result = Database.HashGetAll(key, GetDefaultFlags()).ToStringDictionary();
			// A missing key and an empty hash both give null.
			return result.Count != 0 ? result : null;
		}

		public override long GetListCount(string key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			return Database.ListLength(key, GetDefaultFlags());
		}

		public override long GetSetCount(string key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			// Counts members across the whole score range, which equals the sorted set's size.
			return Database.SortedSetLength(key, double.NegativeInfinity, double.PositiveInfinity, Exclude.None, GetDefaultFlags());
		}

		public override bool GetSetContains(string key, string value)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (value == null) throw new ArgumentNullException(nameof(value));

			// Membership is tested with ZSCORE: any score, including 0, means present.
			return Database.SortedSetScore(key, value).HasValue;
		}

		/// <summary>
		/// Stops querying once the running total reaches limit, then clamps. For keys with sizes 3,
		/// 5 and 10 and a limit of 6, the totals run 3 then 8, the loop breaks, the third key is
		/// never read, and the result is 6. A limit of 0 sends no commands.
		/// </summary>
		public override long GetSetCount(IEnumerable<string> keys, int limit)
		{
			if (keys == null) throw new ArgumentNullException(nameof(keys));
			if (limit < 0) throw new ArgumentOutOfRangeException(nameof(limit), @"Value must be greater or equal to 0.");

			long result = 0L;
			foreach (var key in keys)
			{
				if (result >= limit) break;
				result += Database.SortedSetLength(key, double.NegativeInfinity, double.PositiveInfinity);
			}

			return Math.Min(result, limit);
		}

		public override List<string> GetRangeFromSet(string key, int startingFrom, int endingAt)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			// Ranks are inclusive at both ends, and negative values count from the end as in
			// Redis.
			return Database.SortedSetRangeByRank(key, startingFrom, endingAt, Order.Ascending, GetDefaultFlags()).ToStringArray().ToList();
		}

		public override List<string> GetRangeFromList(string key, int startingFrom, int endingAt)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			// Inclusive indexes; 0 is the head, the end that LPUSH writes to and the opposite end
			// from the RPOPLPUSH pops used here.
			return Database.ListRange(key, startingFrom, endingAt, GetDefaultFlags()).ToStringArray().ToList();
		}

		public override List<string> GetAllItemsFromList(string key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			return Database.ListRange(key, 0, -1, GetDefaultFlags()).ToStringArray().ToList();
		}

		public override long GetHashCount(string key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			return Database.HashLength(key, GetDefaultFlags());
		}

		public override long GetCounter(string key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			// A missing key or a non-integer value reads as 0.
			return !long.TryParse((string)Database.StringGet(key, GetDefaultFlags()), out long result) ? 0 : result;
		}

		/// <summary>
		/// All three kinds share GetTimeToLive, so a key without an expiry reports -1 second.
		/// </summary>
		public override TimeSpan GetHashTtl(string key) => GetTimeToLive(key);
		public override TimeSpan GetListTtl(string key) => GetTimeToLive(key);
		public override TimeSpan GetSetTtl(string key) => GetTimeToLive(key);
		
		public override string GetValueFromHash(string key, string name)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (name == null) throw new ArgumentNullException(nameof(name));

			return Database.HashGet(key, name, GetDefaultFlags());
		}

		/// <summary>
		/// Almost every command in this class passes these flags, so options such as where reads go
		/// apply uniformly.
		/// </summary>
		public CommandFlags GetDefaultFlags() => RedisStorage.GetDefaultFlags(Options);

		internal bool CleanupQueueIfAbandoned([NotNull] string queue)
		{
			if (queue == null) throw new ArgumentNullException(nameof(queue));
			
			// KEYS[1] is used as the prefix for every key name the script builds. An empty key is
			// passed, so it carries whatever prefix the database adds to keys. replicate_commands
			// is called when the server has it, because the script's writes depend on what it
			// reads.
			RedisResult result = DatabaseFactory().ScriptEvaluate(
				@"if redis.replicate_commands~=nil then redis.replicate_commands() end
local q = KEYS[1]..'queue:'..ARGV[1];
local j = redis.call('lrange', q, -1, -1)[1];
local r = 0;
while j do
	if redis.call('exists', KEYS[1]..'job:'..j) == 1 then
		break;
	end

	redis.call('lrem', q, -1, j); r=r+1;
	j = redis.call('lrange', q, -1, -1)[1];
end
if redis.call('llen', q) == 0 and redis.call('exists', q..':dequeued') == 0 then
	redis.call('srem', KEYS[1]..'queues', ARGV[1]);
	return 1;
end
return 0;",
				new RedisKey[] {string.Empty},
				new RedisValue[] {queue},
				GetDefaultFlags());

			// A nil reply reads as false rather than failing the cast.
			return !result.IsNull && (long) result == 1L;
		}

		internal void ExecuteTransaction(ITransaction transaction, CommandFlags flags = CommandFlags.None)
		{
			// Each held lock key must still contain this connection's id, its lock token, when
			// EXEC runs. An expired or taken-over lock makes the whole transaction discard.
			foreach (var kvp in _acquiredLocks)
			{
				transaction.AddCondition(Condition.StringEqual(kvp.Key, ConnectionId));
			}

			// Caller flags are combined with, not replaced by, the configured defaults.
			flags |= GetDefaultFlags();
			
			if (!transaction.Execute(flags))
			{
				throw new InvalidOperationException(
					"Transaction was discarded to prevent inconsistency: one or more of active distributed locks were abandoned. Are you hitting Redis memory limits?");
			}
		}

		internal static HashEntry[] GetJobEntries(Job job, IDictionary<string, string> parameters, DateTime createdAt)
		{
			// The capacity covers the fixed invocation fields plus one per parameter.
			var entries = new List<HashEntry>(8 + parameters.Count);

			foreach (var parameter in parameters)
			{
				// Null-valued parameters are dropped, so they never appear as hash fields.
				if (parameter.Value != null)
				{
					entries.Add(new HashEntry(parameter.Key, parameter.Value));
				}
			}

			var data = InvocationData.SerializeJob(job);

			entries.Add(new HashEntry("Type", data.Type));
			entries.Add(new HashEntry("Method", data.Method));
			entries.Add(new HashEntry("Type", data.Type));
			entries.Add(new HashEntry("Method", data.Method));
			entries.Add(new HashEntry("ParameterTypes", data.ParameterTypes));
			entries.Add(new HashEntry("Arguments", data.Arguments));
			entries.Add(new HashEntry("CreatedAt", JobHelper.SerializeDateTime(createdAt)));
			
			// HX-Queue is written only for a non-blank queue, matching GetJobData, which passes a
			// null queue when the field is absent.
			if (!string.IsNullOrWhiteSpace(data.Queue))
			{
				entries.Add(new HashEntry("HX-Queue", data.Queue));
			}
			
			return entries.ToArray();
		}

		/// <summary>
		/// On failure, now keeps the local UTC time and reason says why. Callers throw rather than
		/// fall back to that value.
		/// </summary>
		internal bool TryGetServerTime(out DateTime now, out string reason)
		{
			now = DateTime.UtcNow;
			reason = null;

			IDatabase database = DatabaseFactory();
			// Asks which endpoint would serve the empty key after the database's prefixing, that
			// is, the master for this storage's keys. The reason message therefore names the
			// prefix.
			EndPoint endpoint = database.IdentifyEndpoint(string.Empty);
			
			if (endpoint == null)
			{
				reason = $"Could not find current master for prefix '{Options.Prefix ?? string.Empty}'";
				return false;
			}

			IServer server = database.Multiplexer.GetServer(endpoint);
			if (server == null)
			{
				reason = $"Could not find registered server for endpoint '{endpoint}'";
				return false;
			}

			// IServer.Time issues TIME on that endpoint and returns UTC.
			now = server.Time();
			return true;
		}

		internal static Dictionary<string, string> ExtractUpdatedAndDeletedFields(
			IEnumerable<KeyValuePair<string, string>> items,
			out RedisValue[] deletedFields,
			out HashEntry[] updatedFields)
		{
			// Saving a copy of what's being processed in case the sequence is lazy without buffering
			if (!(items is Dictionary<string, string> values))
			{
				int index = 0;

				values = new Dictionary<string, string>();
				foreach (var item in items)
				{
					if (item.Key == null) throw new ArgumentException($"Field name at index {index} is `null`.", nameof(items));
					// Indexer assignment lets a repeated key overwrite:
					// [("a","1"),("b",null),("a","2")] becomes {a:"2", b:null}, giving deleted
					// ["b"] and updated [a=2].
					values[item.Key] = item.Value;
					index++;
				}
			}

			int removedCount = values.Count(x => x.Value == null);
			
			// Arrays are sized from the null count so each slot is filled exactly once; empty
			// cases share Array.Empty instances.
			deletedFields = removedCount > 0 ? new RedisValue[removedCount] : Array.Empty<RedisValue>();
			updatedFields = values.Count > removedCount ? new HashEntry[values.Count - removedCount] : Array.Empty<HashEntry>();

			int removedIndex = 0;
			int updatedIndex = 0;

			foreach (var value in values)
			{
				if (value.Value == null)
				{
					deletedFields[removedIndex++] = value.Key;
				}
				else
				{
					updatedFields[updatedIndex++] = new HashEntry(value.Key, value.Value);
				}
			}

			// The same dictionary is returned so callers can hand it to a transaction without
			// enumerating the input again.
			return values;
		}

		private void RemoveServer(string serverId, string heartbeatCondition)
		{
			if (serverId == null) throw new ArgumentNullException(nameof(serverId));
			
			// When ARGV[2] is present, the script deletes nothing unless the stored Heartbeat
			// still equals it. Otherwise it removes the id from "servers" and deletes both the
			// server hash and its queues list.
			DatabaseFactory().ScriptEvaluate(
				@"
if redis.replicate_commands~=nil then redis.replicate_commands() end
local prefix=KEYS[1]
local server, heartbeat=ARGV[1], ARGV[2]

if heartbeat then
	local val=redis.call('hget', prefix..'server:'..server, 'Heartbeat')
	if val~=heartbeat then return end
end

redis.call('srem', prefix..'servers', server)
redis.call('del', prefix..'server:'..server, prefix..'server:'..server..':queues')
",
				new RedisKey[] { string.Empty },
				heartbeatCondition != null
					? new RedisValue[] { serverId, heartbeatCondition }
					: new RedisValue[] { serverId });
		}
		
		/// <summary>
		/// Only the first wrapper for a resource on a connection owns a RedisDistributedLock; later
		/// ones are nested and own nothing. Every wrapper makes sure the connection has a dedicated
		/// database.
		/// </summary>
		internal class DistributedLockWrapper : IDisposable
		{
			private readonly RedisConnection _connection;
			
			private readonly string _resource;
			private readonly RedisDistributedLock _distributedLock;
			
			private readonly bool _ownsLock;
			
			private bool _releasedExternally = false;
			private bool _disposed = false;

			public DistributedLockWrapper([NotNull] RedisConnection connection, string resource, TimeSpan timeout)
			{
				_connection = connection ?? throw new ArgumentNullException(nameof(connection));
				_resource = resource;

				if (!connection._acquiredLocks.ContainsKey(resource))
				{
					// The lock token is the connection id, which is exactly what
					// ExecuteTransaction's conditions compare the lock key against.
					_distributedLock = new RedisDistributedLock(
						connection.DatabaseFactory, connection.SubscriberFactory, connection._isActiveFunc, connection.Options, resource,
						lockToken: connection.ConnectionId,
						channelPrefix: connection.ConfigurationOptions.ChannelPrefix,
						timeout: timeout);
					
					// Registered with the connection's lock extender before the lock is recorded
					// as held.
					_connection.LockExtender.Track(_distributedLock);
					connection._acquiredLocks.Add(resource, _distributedLock);
					
					_ownsLock = true;
				}

				// Pinned even for a nested wrapper, so work under any lock uses one IDatabase
				// until the last lock is gone.
				if (connection._dedicatedConnection == null)
				{
					connection._dedicatedConnection = connection.DatabaseFactory();
				}
			}

			public bool OwnsLock => _ownsLock;
			public string Resource => _resource;
			/// <summary>
			/// Null for a nested wrapper, which has no lock object.
			/// </summary>
			public string Token => _distributedLock?.Token;

			/// <summary>
			/// Marks an owned lock as released elsewhere, so Dispose skips releasing it while still
			/// untracking it and dropping its entry. Has no effect on a nested wrapper.
			/// </summary>
			public void TryReportReleased()
			{
				if (_ownsLock)
				{
					_releasedExternally = true;
				}
			}

			public void Dispose()
			{
				// Idempotent: a second call does nothing.
				if (_disposed) return;
				_disposed = true;
				
				try
				{
					if (_distributedLock != null)
					{
						_connection.LockExtender.Untrack(_distributedLock);
						
						if (!_releasedExternally)
						{
							_distributedLock.Dispose();
						}
						
						_connection._acquiredLocks.Remove(_resource);
					}
				}
				finally
				{
					// In a finally block, so the pinned database is cleared once no locks remain,
					// even if untracking or releasing throws.
					if (_connection._acquiredLocks.Count == 0)
					{
						_connection._dedicatedConnection = null;
					}
				}
			}
		}
		
		/// <summary>
		/// Polls while the subscriber is disconnected but its multiplexer is still active. It then
		/// subscribes one AutoResetEvent per queue, fetches once, and waits on the events plus the
		/// cancellation handle. Null means the wait was abandoned because of a connection failure
		/// or shutdown.
		/// </summary>
		private RedisFetchedJob TrySubscriptionBasedFetch(string[] queues, CancellationToken cancellationToken)
		{
			var subscriptionHandlersByQueue = new Dictionary<string, Action<RedisChannel, RedisValue>>();
			var handles = new List<WaitHandle>();
			
			ISubscriber subscriber = SubscriberFactory();
			var logger = LogProvider.GetLogger(typeof(RedisConnection));
			
			if (logger.IsTraceEnabled()) logger.Trace("Using subscription-based fetching for queues: " + string.Join(", ", queues));
			
			try
			{
				using (CancellationTokenExtentions.CancellationEvent cancellationEvent = cancellationToken.GetCancellationEvent())
				{
					RedisFetchedJob fetchedJob;
					bool warnedAboutConnectionAbandon = false;
					
					while (!subscriber.IsConnected(Options.Prefix) && _isActiveFunc(subscriber.Multiplexer))
					{
						if (!warnedAboutConnectionAbandon && logger.IsWarnEnabled())
						{
							logger.Warn($"Can not use subscription-based fetching for queues '{string.Join(", ", queues)}', because subscriber is not connected yet. Using polling instead.");
							warnedAboutConnectionAbandon = true;
						}
						
						// Returns early on cancellation; the following TrySimpleFetch then throws
						// OperationCanceledException.
						cancellationEvent.WaitHandle.WaitOne(SubscriptionCheckInterval);
						
						fetchedJob = TrySimpleFetch(queues, cancellationToken);
						if (fetchedJob != null) return fetchedJob;
					}
					
					foreach (var queue in queues)
					{
						cancellationToken.ThrowIfCancellationRequested();
						
						// Auto-reset, so a signal consumed by WaitAny does not keep waking the
						// loop.
						var enqueuedEvent = new AutoResetEvent(false);
						handles.Add(enqueuedEvent);

						void Handler(RedisChannel channel, RedisValue value)
						{
							try
							{
								enqueuedEvent.Set();
							}
							catch (ObjectDisposedException)
							{
								// very rare condition, occurring when, for instance, Redis returned timeout when subscribing for job events
							}
						}

						subscriber.Subscribe($"{Options.Prefix}queue:{queue}:events", Handler, GetDefaultFlags());

						// Only queues that actually subscribed are recorded, so the finally block
						// unsubscribes exactly those, with the same handler delegates.
						subscriptionHandlersByQueue[queue] = Handler;
					}

					// Covers a job enqueued before the subscription existed, whose event was never
					// received.
					fetchedJob = TrySimpleFetch(queues, cancellationToken);
					if (fetchedJob != null) return fetchedJob;
					
					var waitHandles = new List<WaitHandle>();
					waitHandles.AddRange(handles);
					waitHandles.Add(cancellationEvent.WaitHandle);

					// Event handles come first in queue order and the cancellation handle last, so
					// a WaitAny index below the last one is also an index into queues.
					var waitHandlesArray = waitHandles.ToArray();

					// TickCount differences stay correct across the int wraparound, because the
					// subtraction wraps the same way.
					int lastPingTime = Environment.TickCount;
					int lastManualFetchTime = Environment.TickCount;
					
					while (true)
					{
						// Returns the lowest index among the signaled handles, or WaitTimeout
						// after 500 ms.
						int waitResult = WaitHandle.WaitAny(waitHandlesArray, SubscriptionCheckInterval);
						
						if (waitResult == WaitHandle.WaitTimeout)
						{
							if (!_isActiveFunc(subscriber.Multiplexer) || !subscriber.IsConnected(Options.Prefix))
							{
								if (logger.IsWarnEnabled()) logger.Warn($"Subscription-based fetching for queues '{string.Join(", ", queues)}' was aborted because of connection failure");
								// Returning null sends FetchNextJob back to a new round, starting
								// with a simple fetch.
								return null;
							}

							// Ping subscription connection periodically to detect silent connection death
							if (Environment.TickCount - lastPingTime >= PingInterval.TotalMilliseconds)
							{
								if (logger.IsDebugEnabled())
								{
									logger.Debug($"Pinging subscription connection for queue(s) '{string.Join(", ", queues)}'...");
								}

								subscriber.Ping(RedisStorage.GetDefaultFlags(Options));

								lastPingTime = Environment.TickCount;
							}

							// Manually attempt fetch every once a while in case redis lost event delivery
							if (Environment.TickCount - lastManualFetchTime >= SubscriptionExplicitFetchingInterval.TotalMilliseconds)
							{
								if (logger.IsDebugEnabled())
								{
									logger.Debug($"Performing explicit fetching for queues '{string.Join(", ", queues)}' while still waiting for events...");
								}

								fetchedJob = TrySimpleFetch(queues, cancellationToken);
								if (fetchedJob != null)
								{
									// WaitOne with a zero timeout checks for a pending signal, and
									// on the auto-reset events it also consumes that signal. The
									// cancellation handle is included in the check as well.
									if (!waitHandles.Any(x => x.WaitOne(TimeSpan.Zero)))
									{
										logger.Warn($"Explicit fetching for queues '{string.Join(", ", queues)}' returned a job, but no event was received.");
									}
									
									return fetchedJob;
								}
								
								lastManualFetchTime = Environment.TickCount;
							}
						}
						else if (waitResult == waitHandlesArray.Length - 1)
						{
							if (logger.IsDebugEnabled()) logger.Debug($"Subscription-based fetching for queues '{string.Join(", ", queues)}' was aborted because of shutdown request");
							return null;
						}
						else
						{
							// The index identifies which queue's event fired, so only that queue
							// is popped.
							string queue = queues[waitResult];
							if (logger.IsTraceEnabled()) logger.Trace($"Received enqueued event for queue '{queue}', checking for new jobs...");
						
							fetchedJob = FetchJob(queue);
							// A null result means another fetcher took the job first, and waiting
							// continues.
							if (fetchedJob != null) break;
						}
					}
					
					return fetchedJob;
				}
			}
			finally
			{
				foreach (var subscriptionHandler in subscriptionHandlersByQueue)
				{
					try
					{
						// Fire-and-forget, and failures are swallowed, so an exception already in
						// flight is the one the caller sees.
						subscriber.Unsubscribe($"{Options.Prefix}queue:{subscriptionHandler.Key}:events",
							subscriptionHandler.Value, GetDefaultFlags() | CommandFlags.FireAndForget);
					}
					catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
					{
						// Don't hide the actual error in case we are unable to unsubscribe from event
					}
				}
				
				// The handler's ObjectDisposedException catch covers events that arrive after
				// these handles are disposed.
				foreach (var handle in handles)
				{
					handle.Dispose();
				}
			}
		}

		private RedisFetchedJob TrySimpleFetch(string[] queues, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			
			// A single queue uses a plain RPOPLPUSH, with no script.
			if (queues.Length == 1) return FetchJob(queues[0]);
			
			// The first half holds the queues and the second half their dequeued lists. Queues
			// [a,b] give KEYS queue:a, queue:b, queue:a:dequeued, queue:b:dequeued and ARGV[1]=2.
			// The script pops in array order, so earlier queues take priority.
			RedisKey[] keys = new RedisKey[queues.Length * 2];
			for (int i = 0; i < queues.Length; i++)
			{
				keys[i] = "queue:" + queues[i];
				keys[queues.Length + i] = "queue:" + queues[i] + ":dequeued";
			}

			RedisResult result = DatabaseFactory().ScriptEvaluate(
				@"if redis.replicate_commands~=nil then redis.replicate_commands() end
local cnt=tonumber(ARGV[1])
for i=1,cnt,1 do
	local r = redis.call('rpoplpush', KEYS[i], KEYS[cnt+i]);
	if r then return {KEYS[i], r}; end;
end",
				keys,
				new RedisValue[] { queues.Length },
				GetDefaultFlags());
			
			// Nothing was popped from any queue, so the script returned nil.
			if (result == null || result.IsNull) return null;
			
			string[] values = (string[]) result;
			// The script returns the key as stored, including the database's prefix; that prefix
			// and "queue:" are stripped to recover the queue name.
			string prefix = Options.Prefix + "queue:";
			
			if (values.Length == 2 &&
				values[0] != null &&
				values[0].StartsWith(prefix, StringComparison.Ordinal) &&
				!string.IsNullOrWhiteSpace(values[1]))
			{
				return new RedisFetchedJob(DatabaseFactory, values[1], values[0].Substring(prefix.Length));
			}
			
			// Any other reply shape is treated as an error rather than ignored.
			throw new InvalidOperationException("Unknown result returned from Fetch LUA Script: [" + string.Join(", ", values) + "]");
		}
		
		private RedisFetchedJob FetchJob(string queue)
		{
			// Atomically moves the tail job id to the head of the dequeued list, so a popped job
			// is always recorded there.
			var jobId = (string) DatabaseFactory().ListRightPopLeftPush(
				"queue:" + queue,
				"queue:" + queue + ":dequeued",
				GetDefaultFlags());

			if (jobId == null) return null;

			return new RedisFetchedJob(DatabaseFactory, jobId, queue);
		}
		
		private TimeSpan GetTimeToLive([NotNull] string key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			// A null TTL, meaning the key is missing or has no expiry, is reported as -1 second.
			return Database.KeyTimeToLive(key, GetDefaultFlags()) ?? TimeSpan.FromSeconds(-1);
		}

		private RedisTransactionBase CreateTransaction()
		{
			// Experimental transactions take precedence over the legacy flag. The default kind
			// gets the multi-bulk limit, and a MaxJobsToCheck of 0 when integrity checks are
			// disabled.
			if (Options.UseExperimentalTransactions) return new RedisExperimentalTransaction(this);

			return !Options.UseLegacyTransactions
				? new RedisTransaction(this, new RedisTransactionOptions
				{
					MultiBulkLengthLimit = Options.MultiBulkLengthLimit,
					MaxJobsToCheck = Options.DisableJobIntegrityChecks
						? 0
						: RedisTransactionOptions.DefaultMaxJobsToCheck
				})
				: new RedisLegacyTransaction(this);
		}
	}
}
