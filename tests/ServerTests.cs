/*
 * Checks the server registry as seen through the monitoring API: announcing, heartbeating and
 * removing a server. It also covers removing servers whose heartbeat is older than a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Common;
using Hangfire.Server;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class ServerTests
    {
        [Fact]
        public void ServerIsAnnouncedHeartbeatAndRemoved()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var monitoring = storage.GetMonitoringApi();

            connection.AnnounceServer("heartbeat-server", new ServerContext { WorkerCount = 4, Queues = ["a", "b"] });
            var announced = monitoring.Servers().Single();
            connection.Heartbeat("heartbeat-server");
            var server = monitoring.Servers().Single();

            Assert.Equal(("heartbeat-server", 4), (server.Name, server.WorkersCount));
            Assert.Equal(["a", "b"], server.Queues);
            // A heartbeat keeps the start time as announced and never moves the heartbeat time
            // backwards.
            Assert.Equal(announced.StartedAt, server.StartedAt);
            Assert.True(server.Heartbeat >= announced.Heartbeat);
            connection.RemoveServer("heartbeat-server");
            Assert.Empty(monitoring.Servers());
            // The storage clock is expected to be within a minute of the local clock.
            Assert.InRange(connection.GetUtcDateTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public void TimedOutServersAreRemovedOnceATicket()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var longAgo = JobHelper.SerializeDateTime(DateTime.UtcNow.AddHours(-1));
            connection.AnnounceServer("gone", new ServerContext { WorkerCount = 1, Queues = ["a"] });
            connection.AnnounceServer("alive", new ServerContext { WorkerCount = 1, Queues = ["a"] });
            // Server data lives in the hash server:<name>, so backdating its times by an hour
            // makes gone look timed out against the one minute limit.
            connection.SetRangeInHash("server:gone", new Dictionary<string, string> { ["StartedAt"] = longAgo, ["Heartbeat"] = longAgo });

            // Only gone is removed, and the return value is the number of servers removed.
            Assert.Equal(1, connection.RemoveTimedOutServers(TimeSpan.FromMinutes(1)));
            Assert.Equal(["alive"], storage.GetMonitoringApi().Servers().Select(x => x.Name));

            connection.SetRangeInHash("server:alive", new Dictionary<string, string> { ["StartedAt"] = longAgo, ["Heartbeat"] = longAgo });
            // Although alive now looks timed out too, an immediate second call removes nothing and
            // returns 0.
            Assert.Equal(0, connection.RemoveTimedOutServers(TimeSpan.FromMinutes(1)));
        }
    }
}
