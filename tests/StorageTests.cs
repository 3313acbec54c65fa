/*
 * Tests how a Redis storage is registered through GlobalConfiguration, how it spreads connections
 * over its multiplexer pool, how it reconnects after Redis drops its client, and how it adds Redis
 * metrics to the dashboard. Each test builds its own configuration or storage. TestRedis.Options
 * gives each storage a unique key prefix, so tests do not see each other's data. The multiplexer
 * is reached by casting a connection to RedisConnection and calling DatabaseFactory().
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Hangfire.Dashboard;
using StackExchange.Redis;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class StorageTests
    {
        [Fact]
        public void RegisteredStorageConnectsReportsAndStops()
        {
            var configuration = new GlobalConfiguration();
            // Database 2 shows up as the trailing "/2" in ToString. A pool size of 2 lets the loop
            // below find two distinct multiplexers.
            var storage = configuration.UseRedisStorage(TestRedis.Configuration, TestRedis.Options(new RedisStorageOptions { Database = 2, MultiplexerPoolSize = 2 })).Entry;
            var pool = new HashSet<IConnectionMultiplexer>();
            // Polls GetConnection every 50 ms until two different multiplexers have been seen, or
            // until 10 seconds pass. The HashSet drops repeats, so the count of 2 means
            // connections really come from both pool members.
            for (var watch = Stopwatch.StartNew(); pool.Count < 2 && watch.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50))
            {
                pool.Add(((RedisConnection)storage.GetConnection()).DatabaseFactory().Multiplexer);
            }

            Assert.Equal(2, pool.Count);
            Assert.Same(storage, configuration.Storage);
            Assert.Matches(@"^redis://[^/]+:\d+/2$", storage.ToString());
            Assert.True(storage.LinearizableReads);
            Assert.True(storage.HasFeature("Transaction.AcquireDistributedLock"));
            Assert.False(storage.HasFeature("No.Such.Feature"));
            using (var connection = storage.GetConnection())
            {
                // The server clock only has to be within one minute either side of the local
                // clock, which tolerates clock skew between the test host and Redis.
                Assert.InRange(connection.GetUtcDateTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            }

            storage.Dispose();
            // The lambda covers both GetConnection and GetUtcDateTime, so the exception may come
            // from either call once the storage is disposed.
            Assert.Throws<ObjectDisposedException>(() => storage.GetConnection().GetUtcDateTime());
        }

        [Fact]
        public void OtherOverloadsRegisterAndNullIsRefused()
        {
            var configuration = new GlobalConfiguration();
            using (var storage = configuration.UseRedisStorage().Entry)
            {
                // With no arguments, the storage is expected to point at localhost on the default
                // port, database 0.
                Assert.Equal("redis://localhost:6379/0", storage.ToString());
            }
            using (var storage = configuration.UseRedisStorage(TestRedis.Configuration).Entry)
            {
                Assert.Same(storage, configuration.Storage);
            }

            // Each overload must reject a null receiver, a null configuration string, null options
            // and a null metrics argument.
            Assert.Throws<ArgumentNullException>(() => ((IGlobalConfiguration)null).UseRedisStorage());
            Assert.Throws<ArgumentNullException>(() => configuration.UseRedisStorage(null));
            Assert.Throws<ArgumentNullException>(() => configuration.UseRedisStorage(TestRedis.Configuration, null));
            Assert.Throws<ArgumentNullException>(() => configuration.UseRedisMetrics(null));
        }

        [Fact]
        public void StorageReconnectsAfterItsConnectionIsKilled()
        {
            using var storage = TestRedis.CreateStorage();
            var before = ((RedisConnection)storage.GetConnection()).DatabaseFactory().Multiplexer;
            // allowAdmin=true lets this second multiplexer send the CLIENT KILL admin command to
            // the server.
            using var admin = ConnectionMultiplexer.Connect(TestRedis.Configuration + ",allowAdmin=true");

            // CLIENT ID is sent over the storage's own multiplexer, so the id returned belongs to
            // the storage's connection and not to the admin one.
            var clientId = (long)before.GetDatabase().Execute("CLIENT", "ID");
            admin.GetServer(admin.GetEndPoints()[0]).Execute("CLIENT", "KILL", "ID", clientId);

            var after = before;
            // Polls every 100 ms for up to 20 seconds until the storage hands out a multiplexer
            // that is a different object from the killed one.
            for (var watch = Stopwatch.StartNew(); after == before && watch.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
            {
                after = ((RedisConnection)storage.GetConnection()).DatabaseFactory().Multiplexer;
            }
            Assert.NotSame(before, after);
            using var connection = storage.GetConnection();
            // A lookup of a missing parameter returning null shows the replacement connection can
            // serve reads.
            Assert.Null(connection.GetJobParameter("no-job", "no-parameter"));
        }

        [Fact]
        public void MetricsReadTheServersInfo()
        {
            var configuration = new GlobalConfiguration();
            using var storage = configuration.UseRedisStorage(TestRedis.Configuration, TestRedis.Options()).Entry;
            // The second call adds a custom metric for an INFO field the server does not report.
            // The total of 7 checked below covers the metrics from both calls.
            configuration.UseRedisMetrics().UseRedisMetrics([new("no_such_field", "Missing")]);
            var page = new DashboardPage(configuration.Storage);

            var multiplexer = ((RedisConnection)storage.GetConnection()).DatabaseFactory().Multiplexer;
            var version = configuration.Metrics.Single(x => x.Title == "Redis Version");
            // Metric names are "redis:" followed by the INFO field name.
            Assert.Equal("redis:redis_version", version.Name);
            Assert.Equal(multiplexer.GetServer(multiplexer.GetEndPoints()[0]).Version.ToString(), version.Func(page).Value);
            // A field that is absent from the server's INFO output is shown as "n/a" rather than
            // failing.
            Assert.Equal("n/a", configuration.Metrics.Single(x => x.Title == "Missing").Func(page).Value);
            Assert.Equal(7, configuration.Metrics.Count);
        }
    }
}
