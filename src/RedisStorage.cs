/*
 * A Hangfire job storage on Redis that keeps a pool of StackExchange.Redis multiplexers alive on
 * background threads and hands them out in round-robin order to storage connections and the
 * monitoring API. The constructor applies defaults to the parsed connection string, then starts
 * one lock-extender thread and one ConnectLoop thread per pool slot. Each ConnectLoop connects,
 * adds its multiplexer to a shared copy-on-write list under lock(_threads), and signals
 * _connectionEstablished. It then waits for cancellation, a reconnect request from the
 * multiplexer's event handlers, or a role change found by a periodic check, and afterwards removes
 * the multiplexer and backs off before reconnecting. GetMultiplexer blocks while the list is
 * empty, and Dispose cancels every loop and joins the threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using Hangfire.Annotations;
using Hangfire.Dashboard;
using Hangfire.Logging;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;
using StackExchange.Redis;
using StackExchange.Redis.KeyspaceIsolation;

namespace Hangfire.Pro.Redis
{
	public class RedisStorage : JobStorage, IDisposable
	{
		/// <summary>
		/// Each default below is applied only when the connection string has no matching key;
		/// KeepAlive is in seconds, the others in milliseconds.
		/// </summary>
		private const int DefaultSyncTimeout = 30000; // 30s
		private const int DefaultResponseTimeout = 300000; // 5 minutes
		private const int DefaultConnectTimeout = 15000; // 15s
		private const int DefaultKeepAlive = 60; // 1m

		/// <summary>
		/// Upper bound for GetBackOffDelay, also used when the computed delay turns negative.
		/// </summary>
		private static readonly TimeSpan MaxConnectRetryDelay = TimeSpan.FromSeconds(30);
		private static readonly char[] SpaceSeparator = { ' ' };
		/// <summary>
		/// How often each ConnectLoop asks the current primary for its replication role while
		/// otherwise idle.
		/// </summary>
		private static readonly TimeSpan PrimaryEndpointRoleCheckInterval = TimeSpan.FromSeconds(30);

		private readonly ILog _logger = LogProvider.GetLogger(typeof(RedisStorage));

		private readonly ConfigurationOptions _configurationOptions;
		/// <summary>
		/// Set while at least one multiplexer is published, reset when the last one is removed, and
		/// set for good by Dispose so blocked callers wake up.
		/// </summary>
		private readonly ManualResetEvent _connectionEstablished = new ManualResetEvent(false);
		/// <summary>
		/// Cancelling this stops both the lock extender and every ConnectLoop; their waits return
		/// early on it.
		/// </summary>
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();
		private readonly RedisLockExtender _lockExtender;
		private readonly Thread _lockExtenderThread;
		private readonly RedisStorageOptions _options;
		/// <summary>
		/// One connection-manager thread per pool slot; the array is also the lock object for every
		/// change to _multiplexers and for IsActive.
		/// </summary>
		private readonly Thread[] _threads;

		/// <summary>
		/// Never changed in place: writers build a new list under lock(_threads) and swap it in, so
		/// readers can take a snapshot without locking.
		/// </summary>
		private volatile List<IConnectionMultiplexer> _multiplexers = new List<IConnectionMultiplexer>();

		/// <summary>
		/// Round-robin cursor, read and written without a lock; GetMultiplexer takes it modulo its
		/// own snapshot's count, so the chosen index is always in range.
		/// </summary>
		private int _nextMultiplexer;

		/// <summary>
		/// Last known reason for losing the connection, cleared on each successful connect; event
		/// handlers only fill it when it is null, so the first reason wins.
		/// </summary>
		private string _reconnectReason;

		private volatile bool _disposed;

		/// <summary>
		/// Consulted by HasFeature with case-insensitive keys; ids not listed here fall back to the
		/// base JobStorage answer.
		/// </summary>
		private readonly Dictionary<string, bool> _features =
			new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
				{
					{ "Storage.ExtendedApi", true },
					{ "Job.Queue", true },
					{ "Connection.GetUtcDateTime", true },
					{ "Connection.BatchedGetFirstByLowestScoreFromSet", true },
					{ "Connection.GetSetContains", true },
					{ "Connection.GetSetCount.Limited", true },
					{ "BatchedGetFirstByLowestScoreFromSet", true },
					{ "Transaction.AcquireDistributedLock", true },
					{ "Transaction.CreateJob", true },
					{ "Transaction.SetJobParameter", true },
					{ "TransactionalAcknowledge:RedisFetchedJob", true },
					{ "Monitoring.DeletedStateGraphs", true },
					{ "Monitoring.AwaitingJobs", true }
				};

		public RedisStorage()
			: this("localhost")
		{
		}

		public RedisStorage([NotNull] string configuration)
			: this(configuration, new RedisStorageOptions())
		{
		}

		/// <summary>
		/// Both arguments are required, and the background threads start before the constructor
		/// returns, so the storage begins connecting at once.
		/// </summary>
		public RedisStorage([NotNull] string configuration, [NotNull] RedisStorageOptions options)
		{
			if (configuration == null) throw new ArgumentNullException(nameof(configuration));
			if (options == null) throw new ArgumentNullException(nameof(options));

			_configurationOptions = ConfigurationOptions.Parse(configuration);
			// The client name becomes "Hangfire", or "Hangfire@" plus the machine name when
			// COMPUTERNAME is set.
			_configurationOptions.ClientName = "Hangfire";
			var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
			
			if (!String.IsNullOrWhiteSpace(computerName))
			{
				_configurationOptions.ClientName += "@" + computerName;
			}

			// Checked against the raw string rather than the parsed options, so an explicitly
			// given value is kept even when it equals the library default.
			if (configuration.IndexOf("syncTimeout=", StringComparison.OrdinalIgnoreCase) < 0)
			{
				_configurationOptions.SyncTimeout = DefaultSyncTimeout;
			}

			if (configuration.IndexOf("allowAdmin=", StringComparison.OrdinalIgnoreCase) < 0)
			{
				_configurationOptions.AllowAdmin = true;
			}

			if (configuration.IndexOf("connectTimeout=", StringComparison.OrdinalIgnoreCase) < 0)
			{
				_configurationOptions.ConnectTimeout = DefaultConnectTimeout;
			}

			if (configuration.IndexOf("keepAlive=", StringComparison.OrdinalIgnoreCase) < 0)
			{
				_configurationOptions.KeepAlive = DefaultKeepAlive;
			}
			if (configuration.IndexOf("sslProtocols=", StringComparison.OrdinalIgnoreCase) < 0)
			{
				// TLS 1.2 is forced only when the string names no sslProtocols.
				_configurationOptions.SslProtocols = SslProtocols.Tls12;
			}

			_configurationOptions.CheckCertificateRevocation = options.CheckCertificateRevocation;
			// Empty strings switch off the tie-breaker key and the configuration broadcast channel
			// in StackExchange.Redis.
			_configurationOptions.TieBreaker = String.Empty;
			_configurationOptions.ConfigurationChannel = String.Empty;
			
			// Without internal reconnects, Connect throws at the first failure with no retries,
			// and ConnectLoop's catch and back-off take over reconnection.
			if (!options.RelyOnInternalReconnects)
			{
				_configurationOptions.AbortOnConnectFail = true;
				_configurationOptions.ConnectRetry = 0;
			}
			
			if (options.CertificateSelection != null)
			{
				// Added with += so callbacks already present on the parsed options are kept
				// alongside the ones from RedisStorageOptions.
				_configurationOptions.CertificateSelection += options.CertificateSelection;
			}
			if (options.CertificateValidation != null)
			{
				_configurationOptions.CertificateValidation += options.CertificateValidation;
			}

			// Fills in the default port for endpoints given without one.
			_configurationOptions.SetDefaultPorts();

			_lockExtender = new RedisLockExtender();
			_lockExtenderThread = new Thread(ExtendLocks)
				{
					IsBackground = true,
					Name = "Hangfire:Redis:LockExtender",
					Priority = _configurationOptions.HighPrioritySocketThreads ? ThreadPriority.AboveNormal : ThreadPriority.Normal,
				};
			_lockExtenderThread.Start();

			_options = options;
			// With a pool size of zero no thread ever connects, and every GetMultiplexer call
			// waits SyncTimeout and then throws.
			_threads = new Thread[options.MultiplexerPoolSize];
			for (var i = 0; i < _threads.Length; i++)
			{
				_threads[i] = new Thread(ConnectLoop)
					{
						IsBackground = true,
						Name = $"Hangfire:Redis:ConnectionManager:{i}",
						Priority = _configurationOptions.HighPrioritySocketThreads ? ThreadPriority.AboveNormal : ThreadPriority.Normal,
					};
				_threads[i].Start();
			}
		}

		/// <summary>
		/// Reads are linearizable because commands demand the primary; see GetDefaultFlags.
		/// </summary>
		public override bool LinearizableReads => true;

		public override bool HasFeature([NotNull] string featureId)
		{
			if (featureId == null) throw new ArgumentNullException(nameof(featureId));

			return _features.TryGetValue(featureId, out var value) ? value : base.HasFeature(featureId);
		}

		/// <summary>
		/// Only the first call does any work. A connection thread still busy after its
		/// ConnectTimeout join may then hit the disposed event or token source, and ConnectLoop
		/// logs that ObjectDisposedException at debug level.
		/// </summary>
		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;

			_cts.Cancel();
			_connectionEstablished.Set(); // prevent requests from waiting for connection

			foreach (var t in _threads)
			{
				t.Join(_configurationOptions.ConnectTimeout);
			}

			// Joined without a timeout; the extender's five-second wait returns as soon as the
			// token is cancelled.
			_lockExtenderThread.Join();

			_connectionEstablished.Dispose();
			_cts.Dispose();
			GC.SuppressFinalize(this);
		}

		public override IMonitoringApi GetMonitoringApi()
		{
			// A delegate is passed rather than a database, so each call picks a multiplexer from
			// the current pool.
			return new RedisMonitoringApi(GetDatabase);
		}

		public override IStorageConnection GetConnection()
		{
			// IsActive lets the connection check whether the multiplexer it holds is still in the
			// pool.
			return new RedisConnection(GetDatabase, GetSubscriber, IsActive, _lockExtender, _options, _configurationOptions);
		}

		public override IEnumerable<IStateHandler> GetStateHandlers()
		{
			yield return new SucceededStateHandler(_options.MaxSucceededListLength);
			yield return new DeletedStateHandler(_options.MaxDeletedListLength);
			yield return new FailedStateHandler(false);
			yield return new ProcessingStateHandler(false);
			yield return new AwaitingStateHandler(false);
		}

		public override IEnumerable<IServerComponent> GetComponents()
		{
			var fetchedJobsWatcherOptions = new FetchedJobsWatcherOptions
			{
				InvisibilityTimeout = _options.InvisibilityTimeout,
			};
			// The Lua-based watcher is chosen when either experimental option is on; otherwise the
			// plain watcher is used.
			yield return (_options.UseExperimentalTransactions || _options.UseExperimentalFaultDetector)
				? new LuaFetchedJobsWatcher(this, fetchedJobsWatcherOptions)
				: new FetchedJobsWatcher(this, fetchedJobsWatcherOptions);

			yield return new QueuesWatcher(this);
		}

		public override string ToString()
		{
			var endpoint = GetMasterEndpoint() ?? GetConfiguredEndpoints();

			var db = _options.Database ?? _configurationOptions.DefaultDatabase ?? 0;

			return $"redis://{endpoint ?? "<no master available>"}/{db}";
		}

		internal static CommandFlags GetDefaultFlags(RedisStorageOptions options)
		{
			var result = CommandFlags.DemandMaster;

			// DemandMaster is always set; NoRedirect is added when not relying on internal
			// reconnects, so MOVED replies are not followed and instead reach the HashSlotMoved
			// handler, which forces a reconnect.
			return options.RelyOnInternalReconnects
				? result
				: result | CommandFlags.NoRedirect;
		}

		/// <summary>
		/// The metric shows one field of Redis INFO from the primary serving the prefix's slot. It
		/// yields no metric when the storage is not Redis or no primary or server is found, and
		/// shows "n/a" when the field is absent.
		/// </summary>
		internal static DashboardMetric GetInfoMetric(string title, string key) => new DashboardMetric(
			$"redis:{key}",
			title,
			page =>
			{
				string value;
				using (var storageConnection = page.Storage.GetConnection())
				{
					var connection = storageConnection as RedisConnection;
					if (connection == null) return null;

					var multiplexer = connection.DatabaseFactory().Multiplexer;

					var masterEndpoint = ((RedisStorage)page.Storage).GetMasterServingTargetHashSlotEndpoint(multiplexer);
					if (masterEndpoint == null) return null;

					var server = multiplexer.GetServer(masterEndpoint);
					if (server == null) return null;

					// INFO can return several entries named "module"; dropping them keeps
					// ToDictionary from throwing on duplicate keys.
					var info = server
						.Info()
						.SelectMany(x => x)
						.Where(x => !x.Key.Equals("module", StringComparison.OrdinalIgnoreCase))
						.ToDictionary(x => x.Key, x => x.Value);

					value = info.TryGetValue(key, out var v) ? v : "n/a";
				}

				return new Metric(value);
			});

		private bool IsActive(IConnectionMultiplexer multiplexer)
		{
			lock (_threads) return _multiplexers.Contains(multiplexer);
		}

		/// <summary>
		/// Any catchable failure, including GetMultiplexer throwing while disconnected, gives null
		/// so ToString can fall back.
		/// </summary>
		[CanBeNull]
		private string GetMasterEndpoint()
		{
			try
			{
				return EndPointToString(GetMasterServingTargetHashSlotEndpoint(GetMultiplexer()));
			}
			catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
			{
				return null;
			}
		}

		private IDatabase GetDatabase()
		{
			// Database -1 means the multiplexer's default database; every key goes through the
			// configured prefix.
			return GetMultiplexer().GetDatabase(_options.Database ?? -1).WithKeyPrefix(_options.Prefix);
		}

		private ISubscriber GetSubscriber()
		{
			return GetMultiplexer().GetSubscriber();
		}

		/// <summary>
		/// The loop re-reads the list after each wakeup because the event can be set and the list
		/// emptied again before this caller runs. A wait that runs out after SyncTimeout throws
		/// with the last reconnect reason. For example, with 3 multiplexers and the cursor at 5,
		/// index 2 is returned and the cursor becomes 0.
		/// </summary>
		private IConnectionMultiplexer GetMultiplexer()
		{
			List<IConnectionMultiplexer> multiplexers;
			while (((multiplexers = _multiplexers)?.Count ?? 0) == 0 && !_disposed)
			{
				if (_connectionEstablished.WaitOne(_configurationOptions.SyncTimeout)) continue;

				var reason = Volatile.Read(ref _reconnectReason) ?? "please try again later.";
				throw new RedisStorageException($"Connection to Redis isn't available yet, reconnect is in progress: {reason}. Configured endpoints: {GetConfiguredEndpoints()}");
			}

			// Reached with an empty list only after Dispose, and this check throws before the
			// modulo by zero.
			ThrowIfDisposedUnsafe();
			var idx = _nextMultiplexer % multiplexers.Count;
			_nextMultiplexer = (_nextMultiplexer + 1) % multiplexers.Count;
			return multiplexers[idx];
		}

		/// <summary>
		/// Runs the lock extender every five seconds until cancellation; the Wait returns early
		/// when the token is cancelled.
		/// </summary>
		private void ExtendLocks()
		{
			try
			{
				while (!_cts.IsCancellationRequested)
				{
					_lockExtender.Execute();
					_cts.Token.Wait(TimeSpan.FromSeconds(5));
				}
			}
			catch (ObjectDisposedException ex)
			{
				_logger.DebugException("Caught ObjectDisposedException in lock extender. It's expected when originates from CancellationTokenSource.", ex);
			}
			catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
			{
				_logger.FatalException("Unexpected exception occurred when trying to extend locks, please report this problem to Hangfire developers.", ex);
			}
		}

		private void ConnectLoop()
		{
			try
			{
				var endpoints = GetConfiguredEndpoints();
				// backOffIndex counts consecutive reconnects; it resets to 0 only when the
				// connection succeeds more than ConnectTimeout after the previous back-off began,
				// so fast connect-then-drop cycles keep lengthening the delay.
				var backOffIndex = 0;
				var lastBackOffStart = -1L;
				using (var cancellationEvent = _cts.Token.GetCancellationEvent())
				{
					while (!_cts.IsCancellationRequested)
					{
						Exception error = null;
						try
						{
							_logger.Debug($"Connecting to Redis server(s) '{endpoints}'");

							// Each attempt connects with its own copy of the options.
							var options = _configurationOptions.Clone();
							// connectionEvent is set by the multiplexer's event handlers to ask
							// for a reconnect; both objects are disposed only after the finally
							// block has removed the multiplexer from the pool.
							using (var connectionEvent = new ManualResetEvent(false))
							using (var multiplexer = CreateMultiplexer(options, connectionEvent))
							{
								if (lastBackOffStart == -1 || StopwatchHelper.Elapsed(lastBackOffStart) > TimeSpan.FromMilliseconds(_configurationOptions.ConnectTimeout))
								{
									backOffIndex = 0;
								}
								_logger.Info($"Connection to Redis server(s) '{GetConnectedEndpoints(multiplexer)}' was successfully established.");
								Volatile.Write(ref _reconnectReason, null);

								// Publishes a new list that includes this multiplexer and wakes
								// callers blocked in GetMultiplexer.
								lock (_threads)
								{
									var m = _multiplexers;
									var list = new List<IConnectionMultiplexer>();
									if (m != null) list.AddRange(m);
									list.Add(multiplexer);
									_multiplexers = list;
									if (list.Count > 0)
									{
										// in case last connection was restored the event has been reset
										_connectionEstablished.Set();
									}
								}

								try
								{
									var lastRoleCheckTick = Environment.TickCount;
									int waitResult;
									// Index 0 is cancellation, 1 is a reconnect request, and a
									// one-second timeout is used only to run the periodic role
									// check.
									while ((waitResult = WaitHandle.WaitAny(
											new WaitHandle[] { cancellationEvent.WaitHandle, connectionEvent },
											TimeSpan.FromSeconds(1))) == WaitHandle.WaitTimeout)
									{
										// Subtracting TickCount values stays correct across its
										// wraparound, since both are int and the difference is
										// taken in int.
										if (Environment.TickCount - lastRoleCheckTick >= PrimaryEndpointRoleCheckInterval.TotalMilliseconds)
										{
											var masterEndpoint = GetMasterServingTargetHashSlotEndpoint(multiplexer);
											if (masterEndpoint != null)
											{
												// Any role other than master or primary, for example
												// a replica after failover, breaks out of the wait
												// so the loop reconnects and finds the new primary.
												var replicationInfo = multiplexer
													.GetServer(masterEndpoint)
													.Info("replication")
													.SelectMany(x => x)
													.ToDictionary(x => x.Key, x => x.Value);
												if (replicationInfo != null && replicationInfo.TryGetValue("role", out var role))
												{
													if (!role.Equals("master", StringComparison.OrdinalIgnoreCase) &&
														!role.Equals("primary", StringComparison.OrdinalIgnoreCase))
													{
														_logger.Warn($"Primary Redis endpoint '{EndPointToString(masterEndpoint)}' has changed its role to '{role}', will reconnect");
														break;
													}

													_logger.Trace($"Primary Redis endpoint '{EndPointToString(masterEndpoint)}' role has not changed and will be checked again in {PrimaryEndpointRoleCheckInterval}");
												}
												else
												{
													_logger.Debug($"Unable to check primary endpoint '{EndPointToString(masterEndpoint)}' role, available replication info keys: {String.Join(", ", replicationInfo?.Select(x => x.Key) ?? Array.Empty<string>())}");
												}
											}
											else
											{
												_logger.Warn($"Primary endpoint is not available for Redis server(s) '{GetConnectedEndpoints(multiplexer)}', role check wasn't performed");
											}

											lastRoleCheckTick = Environment.TickCount;
										}
									}

									// 0 means cancellation; a break after a role change leaves
									// waitResult as WaitTimeout, so nothing is logged here.
									if (waitResult == 0)
									{
										_logger.Debug($"Shutting down connections to Redis server(s) '{GetConnectedEndpoints(multiplexer)}'...");
									}
								}
								finally
								{
									// Runs even if the role check threw, so a multiplexer about to
									// be disposed never stays in the pool.
									lock (_threads)
									{
										var m = _multiplexers;
										var list = new List<IConnectionMultiplexer>();
										if (m != null) list.AddRange(m);
										list.Remove(multiplexer);
										_multiplexers = list;
										if (list.Count == 0)
										{
											// this will prevent requests to access disposed multiplexer
											_connectionEstablished.Reset();
										}
									}
								}

								// On shutdown the thread exits without backing off; otherwise it
								// falls through to the delay and connects again.
								if (_cts.IsCancellationRequested) return;
							}
						}
						catch (Exception ex)
						{
							error = ex;
							// Strips the library's advice to disable AbortOnConnectFail, since
							// this storage sets that option itself.
							var reason = ex.Message
									  .Replace("to create a disconnected multiplexer, disable AbortOnConnectFail. ", "");
							Volatile.Write(ref _reconnectReason, reason);
						}

						// The delay uses the index before it is incremented, so the first wait
						// after a reset is computed with 0.
						var wait = GetBackOffDelay(backOffIndex);
						lastBackOffStart = StopwatchHelper.GetTimestamp();
						backOffIndex++;

						if (error != null)
						{
							_logger.ErrorException($"Couldn't connect to Redis server(s) '{endpoints}', will reconnect in {wait}", error);
						}
						else
						{
							// After a clean exit the reason comes from an event handler; it is
							// null when the exit was caused by the role check.
							var reason = Volatile.Read(ref _reconnectReason);
							if (reason != null)
							{
								_logger.Error($"Multiplexer for Redis server(s) '{endpoints}' disconnected: {reason}. Will reconnect in {wait}");
							}
						}

						// Waits out the back-off, returning early on cancellation.
						cancellationEvent.WaitHandle.WaitOne(wait);
					}
				}
			}
			catch (ObjectDisposedException ex)
			{
				_logger.DebugException("Caught ObjectDisposedException in connection manager. It's expected when originates from CancellationTokenSource.", ex);
			}
			catch (Exception ex) when (ExceptionHelper.IsCatchableType(ex))
			{
				_logger.FatalException("Unexpected exception occurred in connection manager. Please contact Hangfire developers.", ex);
			}
		}

		private string GetConfiguredEndpoints()
		{
			return String.Join(",", _configurationOptions.EndPoints.Select(EndPointToString).ToArray());
		}

		/// <summary>
		/// Never throws; gives for example "main: hostA:6379; connected: hostA:6379,hostB:6379",
		/// "main: n/a; …" when no primary is found, or just "n/a" on failure.
		/// </summary>
		private string GetConnectedEndpoints(ConnectionMultiplexer multiplexer)
		{
			try
			{
				var all = multiplexer.GetEndPoints().Select(EndPointToString).ToArray();

				var master = "n/a";
				try
				{
					var endPoint = GetMasterServingTargetHashSlotEndpoint(multiplexer);
					if (endPoint != null)
					{
						master = EndPointToString(endPoint);
					}
				}
				catch
				{
					// this helper method shouldn't throw
				}

#pragma warning disable IDE0071
				return $"main: {master}; connected: {String.Join(",", all)}";
#pragma warning restore IDE0071
			}
			catch
			{
				return "n/a";
			}
		}

		[CanBeNull]
		private static string EndPointToString(EndPoint endPoint)
		{
			if (endPoint == null) return null;
			if (endPoint is DnsEndPoint dnsEndPoint) return $"{dnsEndPoint.Host}:{dnsEndPoint.Port}";
			if (endPoint is IPEndPoint ipEndPoint) return $"{ipEndPoint.Address}:{ipEndPoint.Port}";
			return endPoint.ToString();
		}

		/// <summary>
		/// Connect blocks until connected, or throws at once when AbortOnConnectFail is set. The
		/// handlers below only log while internal reconnects are relied on; otherwise they record a
		/// reason and set reconnectEvent so ConnectLoop drops this multiplexer.
		/// </summary>
		private ConnectionMultiplexer CreateMultiplexer(ConfigurationOptions options, EventWaitHandle reconnectEvent)
		{
			var multiplexer = ConnectionMultiplexer.Connect(options);

			multiplexer.ConnectionRestored += (sender, args) => _logger.Debug($"Connection restored for endpoint '{EndPointToString(args.EndPoint)}/{args.ConnectionType}'");
			multiplexer.ConnectionFailed += (sender, args) =>
			{
				try
				{
					_logger.DebugException($"Caught a connection failure exception for endpoint '{EndPointToString(args.EndPoint)}/{args.ConnectionType}'", args.Exception);

					// Only failures of the interactive connection to the endpoint serving the
					// prefix's slot force a reconnect; subscription or replica failures are just
					// logged.
					if (!_options.RelyOnInternalReconnects
						&& ReferenceEquals(GetMasterServingTargetHashSlotEndpoint((IConnectionMultiplexer)sender), args.EndPoint)
						&& args.ConnectionType == ConnectionType.Interactive)
					{
						_logger.ErrorException($"Connection failure for Redis endpoint '{EndPointToString(args.EndPoint)}/{args.ConnectionType}', will reconnect.", args.Exception);
						// Stored only when no reason is recorded yet, so an earlier cause is not
						// overwritten.
						Interlocked.CompareExchange(ref _reconnectReason, $"Connection to Redis Server {EndPointToString(args.EndPoint)} failed: {args.Exception}", null);
						reconnectEvent.Set();
					}
				}
				catch (ObjectDisposedException)
				{
				}
			};
			multiplexer.HashSlotMoved += (sender, args) =>
			{
				try
				{
					_logger.Warn($"Received a 'MOVED' message from Redis, old endpoint: '{EndPointToString(args.OldEndPoint)}', new endpoint: '{EndPointToString(args.NewEndPoint)}', hash slot: {args.HashSlot}");

					if (!_options.RelyOnInternalReconnects)
					{
						Interlocked.CompareExchange(ref _reconnectReason, "Redis Cluster configuration changed, new master is " + EndPointToString(args.NewEndPoint), null);
						reconnectEvent.Set();
					}
				}
				catch (ObjectDisposedException)
				{
				}
			};
			multiplexer.InternalError += (sender, args) =>
			{
				try
				{
					_logger.ErrorException($"Caught internal error on {EndPointToString(args.EndPoint)}/{args.ConnectionType} in {args.Origin}", args.Exception);

					if (!_options.RelyOnInternalReconnects
						&& ReferenceEquals(GetMasterServingTargetHashSlotEndpoint((IConnectionMultiplexer)sender), args.EndPoint)
						&& args.ConnectionType == ConnectionType.Interactive)
					{
						Interlocked.CompareExchange(
							ref _reconnectReason, $"Internal error occurred while processing {EndPointToString(args.EndPoint)}: {args.Exception}",
							null);
						reconnectEvent.Set();
					}
				}
				catch (ObjectDisposedException)
				{
				}
			};
			multiplexer.ErrorMessage += (sender, args) =>
			{
				try
				{
					_logger.Error($"Received an error message from Redis endpoint '{EndPointToString(args.EndPoint)}': {args.Message}");

					if (!_options.RelyOnInternalReconnects)
					{
						// after failover a replica could start returning CLUSTERDOWN responses
						if (args.Message.Contains("CLUSTERDOWN"))
						{
							var masterEndpoint = GetMasterServingTargetHashSlotEndpoint((IConnectionMultiplexer)sender);
							// Also reconnects when no primary can be found at all.
							if (masterEndpoint == null || ReferenceEquals(masterEndpoint, args.EndPoint))
							{
								Interlocked.CompareExchange(ref _reconnectReason, $"Redis Server {EndPointToString(args.EndPoint)} returned CLUSTER DOWN response", null);
								reconnectEvent.Set();
							}
						}
					}
				}
				catch (ObjectDisposedException)
				{
				}
			};

			return multiplexer;
		}

		private void ThrowIfDisposedUnsafe()
		{
			if (_disposed) throw new ObjectDisposedException(GetType().FullName);
		}

		private EndPoint GetMasterServingTargetHashSlotEndpoint(IConnectionMultiplexer multiplexer) => GetMasterServingTargetHashSlotEndpoint(multiplexer, _options);

		/// <summary>
		/// A single endpoint is returned whatever its role. With cluster configuration, the
		/// endpoint owning the slot of Prefix + ":test-key" is returned. Otherwise the result is
		/// the one non-replica server, or null when there are none or more than one.
		/// </summary>
		internal static EndPoint GetMasterServingTargetHashSlotEndpoint(IConnectionMultiplexer multiplexer, RedisStorageOptions storageOptions)
		{

			var endpoints = multiplexer.GetEndPoints();
			if (endpoints.Length == 1) return endpoints[0];

			var servers = new IServer[endpoints.Length];
			for (var i = 0; i < endpoints.Length; i++)
			{
				servers[i] = multiplexer.GetServer(endpoints[i]);
			}

			var server = servers.FirstOrDefault(x => x.ClusterConfiguration != null);
			var clusterConfig = server?.ClusterConfiguration;

			if (clusterConfig != null)
			{
				var key = storageOptions.Prefix + ":test-key";
				return clusterConfig.GetBySlot(key)?.EndPoint;
			}

			var masters = servers.Where(x => !x.IsReplica).ToArray();
			if (masters.Length != 1) return null;

			return masters[0].EndPoint;
		}

		/// <summary>
		/// Delay in milliseconds is (n-1)^4 + 15 + random(0..29)*n, capped at 30 seconds. For
		/// example, n=0 gives 16 ms, n=1 gives 15–44 ms, n=5 gives 271–416 ms, and from n=15 on,
		/// 14^4 = 38416 already exceeds the cap. A cast that wraps negative for very large n also
		/// yields the cap.
		/// </summary>
		private static TimeSpan GetBackOffDelay(int retryAttemptNumber)
		{
			// Seeded from a fresh Guid so calls made close together on different threads get
			// different sequences.
			var random = new Random(Guid.NewGuid().GetHashCode());

			var factor = (int)Math.Round(Math.Pow(retryAttemptNumber - 1, 4) + 15 + random.Next(30) * retryAttemptNumber);
			return TimeSpan.FromMilliseconds(factor < 0 ? MaxConnectRetryDelay.TotalMilliseconds : Math.Min(factor, MaxConnectRetryDelay.TotalMilliseconds));
		}
	}
}
