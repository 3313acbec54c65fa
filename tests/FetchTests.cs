/*
 * Checks the fetch side of the Redis storage through the TestRedis helpers. A fetched job moves
 * from the enqueued count to the fetched count, and the way it is disposed decides whether it goes
 * back or is gone. Further tests cover queue priority by list order, and a fetch that blocks until
 * a job arrives or its token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class FetchTests
    {
        [Fact]
        public void FetchedJobIsRemovedRequeuedOrRequeuedWhenDisposedUntouched()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var monitoring = storage.GetMonitoringApi();
            var jobId = TestRedis.Enqueue(connection, "q");

            var fetched = connection.FetchNextJob(["q"], CancellationToken.None);
            Assert.Equal((jobId, "q"), (fetched.JobId, fetched.Queue));
            Assert.Equal((0, 1), (monitoring.EnqueuedCount("q"), monitoring.FetchedCount("q")));
            fetched.Requeue();
            fetched.Dispose();
            Assert.Equal((1, 0), (monitoring.EnqueuedCount("q"), monitoring.FetchedCount("q")));

            // Disposing without Requeue or RemoveFromQueue also puts the job back, so the counts
            // stay at (1, 0).
            connection.FetchNextJob(["q"], CancellationToken.None).Dispose();
            Assert.Equal((1, 0), (monitoring.EnqueuedCount("q"), monitoring.FetchedCount("q")));

            using (fetched = connection.FetchNextJob(["q"], CancellationToken.None))
            {
                // Unlike the two paths above, RemoveFromQueue before disposal leaves both counts
                // at zero.
                fetched.RemoveFromQueue();
            }
            Assert.Equal((0, 0), (monitoring.EnqueuedCount("q"), monitoring.FetchedCount("q")));
        }

        [Fact]
        public void FirstListedQueueIsServedFirst()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var low = TestRedis.Enqueue(connection, "low");
            var high = TestRedis.Enqueue(connection, "high");

            // The low job was enqueued first, yet high is returned first because it comes first in
            // the queue array.
            Assert.Equal(high, connection.FetchNextJob(["high", "low"], CancellationToken.None).JobId);
            Assert.Equal(low, connection.FetchNextJob(["high", "low"], CancellationToken.None).JobId);
        }

        [Fact]
        public async Task WaitingFetchWakesOnAnEnqueueAndEndsOnCancellation()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            using var other = storage.GetConnection();
            // Bounds the background fetch so it ends even if no job ever arrives.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            var fetch = Task.Run(() => connection.FetchNextJob(["first", "second"], timeout.Token));
            // After a second with both queues empty, the fetch must still be waiting rather than
            // returning empty.
            await Task.Delay(1000);
            Assert.False(fetch.IsCompleted);
            // The enqueue goes through a second connection while the first stays inside the
            // blocking fetch, and it targets the second listed queue.
            var jobId = TestRedis.Enqueue(other, "second");

            var fetched = await fetch.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal((jobId, "second"), (fetched.JobId, fetched.Queue));

            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            // With queue first empty, the 500 ms token ends the wait with a cancellation
            // exception.
            Assert.ThrowsAny<OperationCanceledException>(() => connection.FetchNextJob(["first"], cancellation.Token));
        }
    }
}
