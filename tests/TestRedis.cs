/*
 * Shared helpers for tests that run against one Redis server: they build a storage with isolated
 * keys, create jobs bound to a static method, and put jobs into queues through a write
 * transaction.
 */
using System;
using System.Collections.Generic;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.Pro.Redis.Tests
{
    /// <summary>
    /// Storages on the Redis server that REDIS_CONFIGURATION names (localhost when unset), each
    /// with a key prefix of its own, and a job method to store.
    /// </summary>
    internal static class TestRedis
    {
        public static string Configuration => Environment.GetEnvironmentVariable("REDIS_CONFIGURATION") ?? "localhost";

        public static RedisStorageOptions Options(RedisStorageOptions options = null)
        {
            options ??= new RedisStorageOptions();
            // The literal braces make "{test:…}" a Redis Cluster hash tag, so every key of one
            // storage maps to the same slot. The GUID in "N" format makes the prefix unique per
            // call. The options object passed in is changed in place and then returned.
            options.Prefix = $"{{test:{Guid.NewGuid():N}}}:";
            return options;
        }

        public static RedisStorage CreateStorage(RedisStorageOptions options = null) => new RedisStorage(Configuration, Options(options));

        /// <summary>
        /// The job targets Format through reflection with arguments [number, text] on the "default"
        /// queue. With the defaults it would produce "x1".
        /// </summary>
        public static Job CreateJob(int number = 1, string text = "x") =>
            new Job(typeof(TestRedis), typeof(TestRedis).GetMethod(nameof(Format)), [number, text], "default");

        /// <summary>
        /// Creates a job with no parameters that expires an hour after creation unless something
        /// persists it.
        /// </summary>
        public static string CreateJobId(IStorageConnection connection) =>
            connection.CreateExpiredJob(CreateJob(), new Dictionary<string, string>(), DateTime.UtcNow, TimeSpan.FromHours(1));

        /// <summary>
        /// If no jobId is given, a new job is created first. A given id is queued as is, even if no
        /// job data exists for it. The optional state and the queue push go into one transaction,
        /// so both land together.
        /// </summary>
        public static string Enqueue(IStorageConnection connection, string queue, IState state = null, string jobId = null)
        {
            jobId ??= CreateJobId(connection);
            using var transaction = connection.CreateWriteTransaction();
            if (state != null) transaction.SetJobState(jobId, state);
            transaction.AddToQueue(queue, jobId);
            transaction.Commit();
            return jobId;
        }

        public static string Format(int number, string text) => text + number;
    }
}
