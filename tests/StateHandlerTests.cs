/*
 * Checks the storage's state handlers directly. The Succeeded and Deleted handlers push the job id
 * onto a list named after the state in lower case, trimmed to the configured length. The Failed,
 * Processing and Awaiting handlers instead add it to a sorted set scored by time. In both cases
 * Unapply takes the id back out.
 */
using System;
using System.Linq;
using Hangfire.States;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class StateHandlerTests
    {
        [Theory]
        [InlineData("Succeeded")]
        [InlineData("Deleted")]
        public void FinalStateListsKeepTheNewestJobs(string stateName)
        {
            // Both limits are set to 2, so the third job pushes the first one out.
            using var storage = TestRedis.CreateStorage(new RedisStorageOptions { MaxSucceededListLength = 2, MaxDeletedListLength = 2 });
            using var connection = storage.GetConnection();
            var handler = storage.GetStateHandlers().Single(x => x.StateName == stateName);
            var jobIds = new[] { "job-1", "job-2", "job-3" };

            foreach (var jobId in jobIds)
            {
                using var transaction = connection.CreateWriteTransaction();
                handler.Apply(new ApplyStateContext(jobId), transaction);
                transaction.Commit();
            }
            // The list holds the newest first, job-3 then job-2, with job-1 trimmed.
            Assert.Equal(["job-3", "job-2"], connection.GetAllItemsFromList(stateName.ToLowerInvariant()));

            using (var transaction = connection.CreateWriteTransaction())
            {
                // Unapply removes only the given id from the trimmed list.
                handler.Unapply(new ApplyStateContext("job-3"), transaction);
                transaction.Commit();
            }
            Assert.Equal(["job-2"], connection.GetAllItemsFromList(stateName.ToLowerInvariant()));
        }

        [Theory]
        [InlineData("Failed")]
        [InlineData("Processing")]
        [InlineData("Awaiting")]
        public void SortedSetStatesHoldTheJobByTime(string stateName)
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var handler = storage.GetStateHandlers().Single(x => x.StateName == stateName);
            // Scores are checked within a minute on either side of this Unix time in seconds,
            // which allows for the gap until Apply runs.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            using (var transaction = connection.CreateWriteTransaction())
            {
                handler.Apply(new ApplyStateContext("job-1"), transaction);
                transaction.Commit();
            }
            Assert.Equal("job-1", connection.GetFirstByLowestScoreFromSet(stateName.ToLowerInvariant(), now - 60, now + 60));

            using (var transaction = connection.CreateWriteTransaction())
            {
                handler.Unapply(new ApplyStateContext("job-1"), transaction);
                transaction.Commit();
            }
            Assert.Empty(connection.GetAllItemsFromSet(stateName.ToLowerInvariant()));
        }
    }
}
