/*
 * Holds a Redis lock on a key: the constructor sets the key to a token with a one-minute sliding
 * expiry, waiting up to a timeout if the key is taken. In-process waiters for the same database
 * factory and key queue on a shared, reference-counted SemaphoreSlim, so only one at a time polls
 * Redis. That waiter also listens on a pub/sub channel for a release notice. ExtendLockIfRequired
 * refreshes the expiry at most every 15 seconds, and Dispose deletes the key only while it still
 * holds this token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Hangfire.Annotations;
using Hangfire.Storage;
using StackExchange.Redis;

namespace Hangfire.Pro.Redis
{
	internal sealed class RedisDistributedLock : IDisposable
	{
		/// <summary>
		/// Deletes the key and publishes an empty message on the prefixed ":ev" channel only when
		/// the stored value equals the caller's token, so a lock that expired and was retaken by
		/// another holder stays intact; returns 0 otherwise.
		/// </summary>
		internal const string UnlockScript =
@"if redis.replicate_commands~=nil then redis.replicate_commands() end
if redis.call(""get"",KEYS[1]) == ARGV[1] then
	redis.call('publish',ARGV[2]..KEYS[1]..("":ev""),"""")
	return redis.call(""del"",KEYS[1])
else
	return 0
end";
		/// <summary>
		/// Resets the TTL to ARGV[2] seconds, but only while the key still holds this token.
		/// </summary>
		internal const string TryExtendScript =
@"if redis.replicate_commands~=nil then redis.replicate_commands() end
if redis.call(""get"",KEYS[1]) == ARGV[1] then
	redis.call(""expire"",KEYS[1],ARGV[2])
end";

		private static readonly TimeSpan SlidingLockExpiry = TimeSpan.FromMinutes(1);
		/// <summary>
		/// With a 60 s expiry and 15 s interval, about four extension chances pass before an
		/// unrefreshed key lapses.
		/// </summary>
		private static readonly TimeSpan LockExtendInterval = TimeSpan.FromSeconds(15);

		/// <summary>
		/// Key is the factory delegate plus resource name; value is the semaphore and the number of
		/// attempts currently using it.
		/// </summary>
		private static readonly Dictionary<Tuple<Func<IDatabase>, string>, Tuple<SemaphoreSlim, int>> Semaphores
			= new Dictionary<Tuple<Func<IDatabase>, string>, Tuple<SemaphoreSlim, int>>();

		private readonly Func<IDatabase> _databaseFactory;
		private readonly Func<ISubscriber> _subscriberFactory;
		private readonly Func<IConnectionMultiplexer, bool> _isActiveFunc;
		private readonly RedisStorageOptions _options;
		private readonly string _resource;
		private readonly string _lockToken;
		private readonly string _channelPrefix;

		private volatile bool _disposed;
		/// <summary>
		/// Stopwatch timestamp of the last extension, read and written with Interlocked so
		/// extension can run on another thread.
		/// </summary>
		private long _lastHeartbeat;

		public RedisDistributedLock(
			[NotNull] Func<IDatabase> databaseFactory,
			[NotNull] Func<ISubscriber> subscriberFactory,
			[NotNull] Func<IConnectionMultiplexer, bool> isActiveFunc,
			[NotNull] RedisStorageOptions options,
			[NotNull] string resource,
			[NotNull] string lockToken,
			[CanBeNull] string channelPrefix,
			TimeSpan timeout)
		{
			_databaseFactory = databaseFactory ?? throw new ArgumentNullException(nameof(databaseFactory));
			_subscriberFactory = subscriberFactory ?? throw new ArgumentNullException(nameof(subscriberFactory));
			_isActiveFunc = isActiveFunc ?? throw new ArgumentNullException(nameof(isActiveFunc));
			_options = options ?? throw new ArgumentNullException(nameof(options));
			_resource = resource ?? throw new ArgumentNullException(nameof(resource));
			_lockToken = lockToken ?? throw new ArgumentNullException(nameof(lockToken));
			_channelPrefix = channelPrefix;

			// Stamped after acquiring, so the first extension falls due 15 s after the lock is
			// taken.
			AcquireOrThrow(timeout);
			_lastHeartbeat = StopwatchHelper.GetTimestamp();
		}

		// ReSharper disable once UnusedMember.Global
		public bool Released => _disposed;
		public string Token => _lockToken;

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			// Set before the script runs, so a failed unlock is not retried by a later Dispose;
			// the key then lapses within the sliding expiry.
			_disposed = true;

			try
			{
				var database = _databaseFactory();
				database.ScriptEvaluate(
					RedisDistributedLock.UnlockScript,
					new RedisKey[] { _resource },
					new RedisValue[] { _lockToken, _channelPrefix ?? String.Empty },
					RedisStorage.GetDefaultFlags(_options));
			}
			catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
			{
				// Best effort
			}
		}

		public void ExtendLockIfRequired()
		{
			// Example: last heartbeat 10 s ago returns early; 20 s ago extends to 60 s and records
			// now, but only if the call does not throw.
			var now = StopwatchHelper.GetTimestamp();
			// ReSharper disable once InconsistentlySynchronizedField
			if (StopwatchHelper.Elapsed(now, Interlocked.Read(ref _lastHeartbeat)) < LockExtendInterval)
			{
				return;
			}

			try
			{
				TryExtendLock((Int32)RedisDistributedLock.SlidingLockExpiry.TotalSeconds);
				Interlocked.Exchange(ref _lastHeartbeat, now);
			}
			catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
			{
				// Best effort
			}
		}

		private void AcquireOrThrow(TimeSpan timeout)
		{
			// Fast path: free lock is taken without touching the semaphore or a subscription.
			if (TryAcquireLock())
			{
				return;
			}

			// Taken once so every retry below shares one deadline; TickCount subtraction stays
			// correct across wraparound.
			var startedMs = Environment.TickCount;

			// False means the connection went inactive; retry with a fresh semaphore turn and
			// subscription.
			while (!TryAcquireOrThrow(startedMs, timeout)) { }
		}

		private bool TryAcquireOrThrow(Int32 started, TimeSpan timeout)
		{
			var semaphoreAcquired = false;
			var lockAcquired = false;

			try
			{
				var semaphore = AcquireSemaphore(out semaphoreAcquired);

				// Waits up to the full timeout for this process's turn on the key.
				if (!semaphore.Wait(timeout))
				{
					ThrowDistributedLockTimeoutException(timeout);
				}

				// Marks that the semaphore was entered, so the finally block releases it.
				lockAcquired = true;

				var subscriber = _subscriberFactory();
				var lockObj = new object();
				var channelName = _options.Prefix + _resource + ":ev";
				var signaled = false;

				// Sets the flag and pulses under lockObj so the waiting loop wakes before its 500
				// ms slice ends.
				Action<RedisChannel, RedisValue> handler = (c, v) =>
				{
					lock (lockObj)
					{
						signaled = true;
						Monitor.Pulse(lockObj);
					}
				};

				try
				{
					subscriber.Subscribe(channelName, handler, RedisStorage.GetDefaultFlags(_options));

					var lastPingTick = Environment.TickCount;

					// Wait for the release notification in 500 ms increments, checking the timeout
					// and the connection state, and try to acquire the lock again after 10 of them.

					while (!TryAcquireLock())
					{
						lock (lockObj)
						{
							// Up to 10 slices of at most 500 ms (about 5 s) before retrying
							// LockTake, unless signaled. Example: timeout 3000 ms with 2800 ms
							// elapsed gives a 200 ms wait. A slice timing out while the
							// multiplexer is inactive returns false.
							for (var i = 0; i < 10 && !signaled; i++)
							{
								ThrowTimeoutExceptionIfRequired((Int32)timeout.TotalMilliseconds, started, out Int32 remainingTime);
								if (!Monitor.Wait(lockObj, Math.Min(remainingTime, 500)) && !_isActiveFunc(subscriber.Multiplexer))
								{
									return false;
								}
							}

							// Cleared so the next round waits for a new notice.
							signaled = false;
						}

						// Pings the subscriber at RedisConnection.PingInterval while waiting.
						if (Environment.TickCount - lastPingTick >= RedisConnection.PingInterval.TotalMilliseconds)
						{
							subscriber.Ping(RedisStorage.GetDefaultFlags(_options));
							lastPingTick = Environment.TickCount;
						}
					}

					return true;
				}
				finally
				{
					try
					{
						subscriber.Unsubscribe(
							channelName, handler,
							RedisStorage.GetDefaultFlags(_options) | CommandFlags.FireAndForget);
					}
					catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
					{
						// Best effort
					}
				}
			}
			finally
			{
				// The count is dropped only if it was raised; the semaphore is signaled only if
				// Wait succeeded.
				if (semaphoreAcquired)
				{
					ReleaseSemaphore(lockAcquired);
				}
			}
		}

		private void ThrowTimeoutExceptionIfRequired(Int32 timeoutMs, Int32 startedMs, out Int32 remainingMs)
		{
			// Negative once elapsed time exceeds the timeout, which throws.
			remainingMs = timeoutMs - (Environment.TickCount - startedMs);

			if (remainingMs < 0)
			{
				ThrowDistributedLockTimeoutException(TimeSpan.FromMilliseconds(timeoutMs));
			}
		}

		private SemaphoreSlim AcquireSemaphore(out bool acquired)
		{
			acquired = false;

			// Tuple equality compares the delegate and the string, so same factory and key share
			// one entry.
			var resource = Tuple.Create(_databaseFactory, _resource);

			lock (Semaphores)
			{
				if (!Semaphores.TryGetValue(resource, out var entry))
				{
					Semaphores.Add(resource, entry = Tuple.Create(new SemaphoreSlim(1, 1), 0));
				}

				Semaphores[resource] = Tuple.Create(entry.Item1, entry.Item2 + 1);

				acquired = true;

				return entry.Item1;
			}
		}

		private void ReleaseSemaphore(bool shouldSignal)
		{
			var resource = Tuple.Create(_databaseFactory, _resource);

			lock (Semaphores)
			{
				if (!Semaphores.TryGetValue(resource, out var entry))
				{
					throw new InvalidOperationException(
						$"Semaphore dictionary does not contain tuple for the '{_resource}' resource");
				}

				if (shouldSignal)
				{
					entry.Item1.Release();
				}

				// The last user disposes the semaphore and removes the entry; later attempts
				// create a new one.
				if (entry.Item2 > 1)
				{
					Semaphores[resource] = Tuple.Create(entry.Item1, entry.Item2 - 1);
				}
				else
				{
					entry.Item1.Dispose();
					Semaphores.Remove(resource);
				}
			}
		}

		private bool TryAcquireLock()
		{
			var database = _databaseFactory();
			// LockTake sets the key to the token with a one-minute expiry only if the key is
			// absent.
			return database.LockTake(_resource, _lockToken, SlidingLockExpiry, RedisStorage.GetDefaultFlags(_options));
		}

		internal void TryExtendLock(Int32 seconds)
		{
			var database = _databaseFactory();
			// Fire-and-forget: no result is awaited, so a token mismatch or server error is not
			// seen here.
			database.ScriptEvaluate(
				RedisDistributedLock.TryExtendScript,
				new RedisKey[] { _resource },
				new RedisValue[] { _lockToken, seconds },
				RedisStorage.GetDefaultFlags(_options) | CommandFlags.FireAndForget);
		}

		private void ThrowDistributedLockTimeoutException(TimeSpan timeout)
		{
			throw new DistributedLockTimeoutException(_resource);
		}
	}
}
