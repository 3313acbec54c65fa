/*
 * Builds jobs in each state the monitoring API queries, plus a server and statistics counters. It
 * then checks that the API reads each back with the expected counts, pages, details and time
 * series. All writes go through the connection's write transactions and the storage's own state
 * handlers, so the test relies on those handlers and the monitoring queries agreeing on keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class MonitoringTests
    {
        [Fact]
        public void MonitoringReadsWhatTheHostWrote()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            // Handlers are keyed by state name. A state without a handler is simply set, with
            // nothing applied or unapplied.
            var handlers = storage.GetStateHandlers().ToDictionary(x => x.StateName);
            var enqueueAt = DateTime.UtcNow.AddHours(1);

            // Each job is moved through its states as the host does, the handlers applied.
            string Job(params IState[] states)
            {
                var jobId = TestRedis.CreateJobId(connection);
                IState previous = null;
                foreach (var state in states)
                {
                    using var transaction = connection.CreateWriteTransaction();
                    // Unapplying the previous state first takes the job out of that state's
                    // collection. For example, the succeeded job passes through Processing, yet
                    // only the processing job counts as Processing.
                    if (previous != null && handlers.TryGetValue(previous.Name, out var old)) old.Unapply(new ApplyStateContext(jobId), transaction);
                    transaction.SetJobState(jobId, previous = state);
                    if (handlers.TryGetValue(state.Name, out var handler)) handler.Apply(new ApplyStateContext(jobId), transaction);
                    // The queue name comes from the state's serialized data, so the job lands in
                    // the queue its state names.
                    if (state is EnqueuedState) transaction.AddToQueue(state.SerializeData()["Queue"], jobId);
                    // Scheduled jobs go into the schedule set, scored by the enqueue time in
                    // timestamp form.
                    if (state is ScheduledState) transaction.AddToSet("schedule", jobId, JobHelper.ToTimestamp(enqueueAt));
                    transaction.Commit();
                }
                return jobId;
            }

            var enqueued = new[] { Job(new EnqueuedState("q")), Job(new EnqueuedState("q")), Job(new EnqueuedState("q")) };
            var fetched = Job(new EnqueuedState("fetched"));
            // The fetched job is not disposed, so it stays counted as fetched instead of being put
            // back.
            connection.FetchNextJob(["fetched"], CancellationToken.None);
            var processing = Job(new ProcessingState("server-1", "worker-1"));
            var scheduled = Job(new ScheduledState(enqueueAt));
            var succeeded = Job(new EnqueuedState("done"), new ProcessingState("server-1", "worker-1"), new SucceededState(5, 10, 20));
            var failed = Job(new FailedState(new InvalidOperationException("boom")));
            var deleted = Job(new DeletedState());
            var awaiting = Job(new AwaitingState(succeeded, "OnAnyFinishedState"));
            connection.AnnounceServer("server-1", new ServerContext { WorkerCount = 2, Queues = ["q"] });
            using (var transaction = connection.CreateWriteTransaction())
            {
                transaction.IncrementCounter("stats:succeeded");
                transaction.IncrementCounter("stats:deleted");
                // Day-keyed and hour-keyed counters feed the date and hourly series checked at the
                // end. No date-keyed deleted counter is written, so those series sum to zero.
                transaction.IncrementCounter($"stats:succeeded:{DateTime.UtcNow:yyyy-MM-dd}");
                transaction.IncrementCounter($"stats:failed:{DateTime.UtcNow:yyyy-MM-dd-HH}");
                transaction.Commit();
            }
            var monitoring = storage.GetMonitoringApi();

            var statistics = monitoring.GetStatistics();
            Assert.Equal((3L, 4L, 1L, 1L, 1L, 1L, 1L, 1L, 1L, 1L),
                (statistics.Queues, statistics.Enqueued, statistics.Servers, statistics.Scheduled, statistics.Processing, statistics.Succeeded, statistics.Failed, statistics.Deleted, statistics.Awaiting, monitoring.FetchedCount("fetched")));
            var queue = monitoring.Queues().Single(x => x.Name == "q");
            Assert.Equal(3, queue.Length);
            Assert.Equal(enqueued, queue.FirstJobs.Select(x => x.Key));
            Assert.Equal(3, monitoring.EnqueuedCount("q"));
            // Starting at index 1 with a count of 5 returns the last two of the three q jobs, in
            // enqueue order.
            var page = monitoring.EnqueuedJobs("q", 1, 5);
            Assert.Equal(enqueued.Skip(1), page.Select(x => x.Key));
            Assert.True(page[0].Value.InEnqueuedState && page[0].Value.EnqueuedAt != null && page[0].Value.Job != null);
            Assert.Equal(fetched, monitoring.FetchedJobs("fetched", 0, 5).Single().Key);
            Assert.Equal("server-1", monitoring.ProcessingJobs(0, 5).Single(x => x.Key == processing).Value.ServerId);
            Assert.Equal(1, monitoring.ProcessingCount());
            var scheduledJob = monitoring.ScheduledJobs(0, 5).Single();
            // The expected time goes through a timestamp and back, matching the precision the
            // schedule score keeps.
            Assert.Equal((scheduled, JobHelper.FromTimestamp(JobHelper.ToTimestamp(enqueueAt)), true), (scheduledJob.Key, scheduledJob.Value.EnqueueAt, scheduledJob.Value.InScheduledState));
            Assert.Equal(1, monitoring.ScheduledCount());
            var succeededJob = monitoring.SucceededJobs(0, 5).Single();
            // The result 5 reads back as the string "5", and the total duration is latency plus
            // performance time: 10 + 20 = 30.
            Assert.Equal((succeeded, "5", 30L, true), (succeededJob.Key, succeededJob.Value.Result, succeededJob.Value.TotalDuration, succeededJob.Value.InSucceededState));
            Assert.Equal(1, monitoring.SucceededListCount());
            var failedJob = monitoring.FailedJobs(0, 5).Single();
            Assert.Equal((failed, "boom", true), (failedJob.Key, failedJob.Value.ExceptionMessage, failedJob.Value.InFailedState));
            Assert.Equal(1, monitoring.FailedCount());
            Assert.Equal((deleted, true), (monitoring.DeletedJobs(0, 5).Single().Key, monitoring.DeletedJobs(0, 5).Single().Value.InDeletedState));
            Assert.Equal(1, monitoring.DeletedListCount());
            var awaitingJob = monitoring.AwaitingJobs(0, 5).Single();
            // The parent state name is the succeeded job's current state, not the awaiting
            // condition.
            Assert.Equal((awaiting, "Succeeded", true), (awaitingJob.Key, awaitingJob.Value.ParentStateName, awaitingJob.Value.InAwaitingState));
            Assert.Equal(1, monitoring.AwaitingCount());
            Assert.Equal("server-1", monitoring.Servers().Single().Name);

            var details = monitoring.JobDetails(succeeded);
            // History lists states newest first, so index 1 is the Processing state that holds the
            // worker id.
            Assert.Equal(["Succeeded", "Processing", "Enqueued"], details.History.Select(x => x.StateName));
            Assert.Equal("worker-1", details.History[1].Data["WorkerId"]);
            Assert.NotNull(details.Job);
            Assert.Null(monitoring.JobDetails("missing"));

            Assert.Equal(1, monitoring.SucceededByDatesCount()[DateTime.UtcNow.Date]);
            // FailedByDatesCount is expected to return 7 daily entries, and HourlySucceededJobs 24
            // hourly ones.
            Assert.Equal(7, monitoring.FailedByDatesCount().Count);
            Assert.Equal(0, monitoring.DeletedByDatesCount().Values.Sum());
            // The first hourly entry carries the failure counted under the current hour's key.
            Assert.Equal(1, monitoring.HourlyFailedJobs().First().Value);
            Assert.Equal(24, monitoring.HourlySucceededJobs().Count);
            Assert.Equal(0, monitoring.HourlyDeletedJobs().Values.Sum());
        }
    }
}
