using System;
using System.Collections.Generic;
using Hangfire.Common;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class JobDataTests
    {
        [Fact]
        public void CreatedJobIsReadBackWithItsParameters()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var createdAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            var jobId = connection.CreateExpiredJob(TestRedis.CreateJob(42, "answer"), new Dictionary<string, string> { ["Culture"] = "en" }, createdAt, TimeSpan.FromHours(1));
            var data = connection.GetJobData(jobId);

            Assert.Null(data.LoadException);
            Assert.Equal("Format", data.Job.Method.Name);
            Assert.Equal(new object[] { 42, "answer" }, data.Job.Args);
            Assert.Equal("default", data.Job.Queue);
            Assert.Equal(createdAt, data.CreatedAt);
            Assert.Equal("en", data.ParametersSnapshot["Culture"]);
        }
    }
}
