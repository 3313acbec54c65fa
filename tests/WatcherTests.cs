/*
 * Runs the storage's background watchers by hand and checks their effect on queues through the
 * monitoring API. The fetched-jobs watcher, in either its plain or Lua variant, must requeue
 * timed-out or orphaned fetched jobs, drop finished or stateless ones, and leave jobs on live
 * servers alone. The queues watcher must deregister queues that are empty or that hold only ids
 * with no job data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Hangfire.Common;
using Hangfire.States;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class WatcherTests
    {
        /// <summary>
        /// Each Execute call gets a token that is already cancelled, and the results are checked
        /// straight after the call returns.
        /// </summary>
        private static CancellationToken Cancelled => new CancellationToken(true);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FetchedJobsWatcherRequeuesStuckJobsAndEvictsFinishedOnes(bool luaVariant)
        {
            // An invisibility timeout of 1 second, so the 2.5-second sleep below exceeds it. The
            // flag decides which watcher variant is built.
            using var storage = TestRedis.CreateStorage(new RedisStorageOptions { InvisibilityTimeout = TimeSpan.FromSeconds(1), UseExperimentalFaultDetector = luaVariant });
            using var connection = storage.GetConnection();
            // The first component is expected to be the fetched-jobs watcher; its exact type
            // depends on the flag.
            var watcher = storage.GetComponents().First();
            Assert.IsType(luaVariant ? typeof(LuaFetchedJobsWatcher) : typeof(FetchedJobsWatcher), watcher);

            // Each job is fetched and left so, as by a worker that stopped.
            string Fetched(IState state)
            {
                var jobId = TestRedis.Enqueue(connection, "q", state);
                // The job is fetched but never acknowledged or removed, so it stays in the fetched
                // list.
                connection.FetchNextJob(["q"], CancellationToken.None);
                return jobId;
            }
            var timedOut = Fetched(new EnqueuedState("q"));
            var orphaned = Fetched(new ProcessingState("gone-server", "worker-1"));
            // The Checked stamp is set two minutes in the past on a job whose server was never
            // announced.
            connection.SetRangeInHash($"job:{orphaned}:state", new Dictionary<string, string> { ["Checked"] = JobHelper.SerializeDateTime(DateTime.UtcNow.AddMinutes(-2)) });
            Fetched(new SucceededState(null, 0, 0));
            Fetched(null);
            connection.AnnounceServer("live-server", new Hangfire.Server.ServerContext { WorkerCount = 1, Queues = ["q"] });
            // This job's server is announced as live, so the watcher must leave it fetched.
            var live = Fetched(new ProcessingState("live-server", "worker-1"));

            // Two passes are separated by more than the invisibility timeout; the state is only
            // checked after the second pass.
            watcher.Execute(Cancelled);
            Thread.Sleep(2500);
            watcher.Execute(Cancelled);
            connection.RemoveServer("live-server");

            var monitoring = storage.GetMonitoringApi();
            // Only the timed-out and the orphaned jobs return to the queue. The succeeded and
            // stateless jobs are neither enqueued nor fetched.
            Assert.Equal(new[] { timedOut, orphaned }.Order(), monitoring.EnqueuedJobs("q", 0, 10).Select(x => x.Key).Order());
            Assert.Equal([live], monitoring.FetchedJobs("q", 0, 10).Select(x => x.Key));
        }

        [Fact]
        public void QueuesWatcherDeregistersQueuesThatAreEmptyOrHoldOnlyExpiredJobs()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var watcher = storage.GetComponents().OfType<QueuesWatcher>().Single();
            TestRedis.Enqueue(connection, "live");
            TestRedis.Enqueue(connection, "fetched");
            connection.FetchNextJob(["fetched"], CancellationToken.None);
            // The job id is supplied, so no job data is ever created for it. This queue therefore
            // holds only an id whose job does not exist.
            TestRedis.Enqueue(connection, "expired", jobId: "expired-job");
            TestRedis.Enqueue(connection, "empty");
            // Fetching and then removing leaves the "empty" queue with no items.
            connection.FetchNextJob(["empty"], CancellationToken.None).RemoveFromQueue();

            watcher.Execute(Cancelled);

            // "fetched" survives because it still holds a fetched job. "expired" and "empty" are
            // deregistered, and the names come back in sorted order.
            Assert.Equal(["fetched", "live"], storage.GetMonitoringApi().Queues().Select(x => x.Name));
        }
    }
}
