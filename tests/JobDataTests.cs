/*
 * Checks that a job written through the connection reads back intact: its invocation, creation
 * time, parameters and state, with null for unknown ids. Further tests cover a caller-supplied id
 * that may be claimed only once. They also cover a job whose stored type cannot be loaded, which
 * still reads back, carrying the load error in place of a job.
 */
using System;
using System.Collections.Generic;
using Hangfire.Common;
using Hangfire.States;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class JobDataTests
    {
        [Fact]
        public void CreatedJobIsReadBackWithItsParametersAndState()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var createdAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            // The Culture parameter passed at creation and the Retries parameter set afterwards
            // must both appear in the parameters snapshot.
            var jobId = connection.CreateExpiredJob(TestRedis.CreateJob(42, "answer"), new Dictionary<string, string> { ["Culture"] = "en" }, createdAt, TimeSpan.FromHours(1));
            connection.SetJobParameter(jobId, "Retries", "2");
            using (var transaction = connection.CreateWriteTransaction())
            {
                // FailedState stores the exception message as ExceptionMessage, and the Reason set
                // here is read back separately through GetStateData.
                transaction.SetJobState(jobId, new FailedState(new InvalidOperationException("boom")) { Reason = "Failed twice" });
                transaction.Commit();
            }
            var data = connection.GetJobData(jobId);

            Assert.Null(data.LoadException);
            Assert.Equal("Format", data.Job.Method.Name);
            Assert.Equal(new object[] { 42, "answer" }, data.Job.Args);
            Assert.Equal("default", data.Job.Queue);
            Assert.Equal(createdAt, data.CreatedAt);
            Assert.Equal("Failed", data.State);
            Assert.Equal(new Dictionary<string, string> { ["Culture"] = "en", ["Retries"] = "2" }, data.ParametersSnapshot);
            Assert.Equal("2", connection.GetJobParameter(jobId, "Retries"));
            var state = connection.GetStateData(jobId);
            Assert.Equal(("Failed", "Failed twice", "boom"), (state.Name, state.Reason, state.Data["ExceptionMessage"]));
            Assert.Null(connection.GetJobData("missing"));
            Assert.Null(connection.GetStateData("missing"));
        }

        [Fact]
        public void OverriddenIdIsUsedOnceOnly()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var id = Guid.NewGuid();
            // The requested id travels as the OverriddenId parameter, serialized as a typed
            // internal value.
            var parameters = new Dictionary<string, string> { ["OverriddenId"] = SerializationHelper.Serialize(id, SerializationOption.TypedInternal) };

            Assert.Equal(id.ToString(), connection.CreateExpiredJob(TestRedis.CreateJob(), parameters, DateTime.UtcNow, TimeSpan.FromHours(1)));
            // A second create with the same id yields null instead of a new job, and the first job
            // still loads.
            Assert.Null(connection.CreateExpiredJob(TestRedis.CreateJob(), parameters, DateTime.UtcNow, TimeSpan.FromHours(1)));
            Assert.NotNull(connection.GetJobData(id.ToString()).Job);
        }

        [Fact]
        public void JobWhoseTypeIsGoneGivesALoadFailure()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var jobId = TestRedis.CreateJobId(connection);

            // Overwrites the Type parameter with a name that cannot be resolved, so loading the
            // invocation fails.
            connection.SetJobParameter(jobId, "Type", "No.Such.Type, NoSuchAssembly");
            var data = connection.GetJobData(jobId);

            // The failure is reported through LoadException on a returned object rather than
            // thrown. The monitoring details expose it as the DBG_Exception property.
            Assert.Null(data.Job);
            Assert.NotNull(data.LoadException);
            Assert.NotNull(storage.GetMonitoringApi().JobDetails(jobId).Properties["DBG_Exception"]);
        }
    }
}
