/*
 * Checks write-transaction behaviour against three kinds: default, legacy and experimental, chosen
 * through option flags. The tests cover that one commit applies every queued write, that a whole
 * commit is refused when it names a missing job or runs under a lost distributed lock, that
 * integrity checks can be turned off, and that commands longer than MultiBulkLengthLimit still
 * write every item. Results are read back through the connection and the monitoring API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.States;
using Hangfire.Storage;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class TransactionTests
    {
        public static TheoryData<string> Kinds => new() { "default", "legacy", "experimental" };

        /// <summary>
        /// "default" leaves both flags false. Each of the other kinds turns on exactly one flag.
        /// </summary>
        private static RedisStorage CreateStorage(string kind, RedisStorageOptions options = null)
        {
            options ??= new RedisStorageOptions();
            options.UseLegacyTransactions = kind == "legacy";
            options.UseExperimentalTransactions = kind == "experimental";
            return TestRedis.CreateStorage(options);
        }

        [Theory, MemberData(nameof(Kinds))]
        public void CommitAppliesEveryWrite(string kind)
        {
            // With a history cap of 2, only the two newest state entries are expected to survive
            // the three state writes below.
            using var storage = CreateStorage(kind, new RedisStorageOptions { MaxStateHistoryLength = 2 });
            using var connection = storage.GetConnection();
            // A creation time an hour in the past shows that CreatedAt is stored from the argument
            // rather than from the commit time.
            var createdAt = DateTime.UtcNow.AddHours(-1);
            string jobId;

            using (var transaction = connection.CreateWriteTransaction())
            {
                // This lock is taken inside the transaction; the check after the commit shows it
                // was released.
                transaction.AcquireDistributedLock("transaction-lock", TimeSpan.FromSeconds(5));
                jobId = transaction.CreateJob(TestRedis.CreateJob(), new Dictionary<string, string> { ["Culture"] = "en" }, createdAt, TimeSpan.FromHours(1));
                transaction.SetJobParameter(jobId, "Retries", "1");
                transaction.SetJobState(jobId, new EnqueuedState("q"));
                transaction.AddJobState(jobId, new ProcessingState("server", "worker-1"));
                // The history assertion expects worker-2 then worker-1, so history is read newest
                // first and the Enqueued entry has been trimmed by the cap.
                transaction.AddJobState(jobId, new ProcessingState("server", "worker-2"));
                transaction.AddToQueue("q", jobId);
                // A five-minute expiry, so the TTL read back afterwards must fall between 4 and 5
                // minutes.
                transaction.ExpireJob(jobId, TimeSpan.FromMinutes(5));
                transaction.IncrementCounter("counter");
                // "counter" goes +1, +1, −1, ending at 1. "negative" is only decremented, ending
                // at −1, and its expiry is read back through GetHashTtl.
                transaction.IncrementCounter("counter", TimeSpan.FromMinutes(1));
                transaction.DecrementCounter("counter");
                transaction.DecrementCounter("negative", TimeSpan.FromMinutes(1));
                transaction.AddToSet("set", "a");
                // b gets score 2. The expected read order a, d, b (c is removed) puts b after the
                // entries added without a score.
                transaction.AddToSet("set", "b", 2);
                transaction.AddRangeToSet("set", ["c", "d"]);
                transaction.RemoveFromSet("set", "c");
                transaction.ExpireSet("set", TimeSpan.FromMinutes(1));
                // The list ends as ["2"]: the inserts give 3,2,1 when items go to the head,
                // removing "3" leaves 2,1, and TrimList(0, 0) keeps only "2".
                transaction.InsertToList("list", "1");
                transaction.InsertToList("list", "2");
                transaction.InsertToList("list", "3");
                transaction.RemoveFromList("list", "3");
                transaction.TrimList("list", 0, 0);
                transaction.ExpireList("list", TimeSpan.FromMinutes(1));
                // Persisting after expiring in the same transaction must leave no TTL, which reads
                // back as −1 second.
                transaction.PersistList("list");
                transaction.SetRangeInHash("hash", new Dictionary<string, string> { ["f1"] = "v1", ["f2"] = "v2" });
                transaction.ExpireHash("hash", TimeSpan.FromMinutes(1));
                transaction.AddToSet("removed-set", "x");
                // Adding and then removing within one commit must leave nothing behind. A removed
                // hash later reads as null, not as an empty dictionary.
                transaction.RemoveSet("removed-set");
                transaction.SetRangeInHash("removed-hash", new Dictionary<string, string> { ["f"] = "v" });
                transaction.RemoveHash("removed-hash");
                transaction.Commit();
            }

            var job = connection.GetJobData(jobId);
            Assert.Equal(createdAt, job.CreatedAt);
            Assert.Equal("Enqueued", job.State);
            Assert.Equal(("en", "1"), (job.ParametersSnapshot["Culture"], job.ParametersSnapshot["Retries"]));
            Assert.Equal("q", connection.GetStateData(jobId).Data["Queue"]);
            Assert.InRange(connection.GetHashTtl("job:" + jobId), TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
            var history = storage.GetMonitoringApi().JobDetails(jobId).History;
            Assert.Equal(["worker-2", "worker-1"], history.Select(x => x.Data["WorkerId"]));
            Assert.Equal(1, storage.GetMonitoringApi().EnqueuedCount("q"));
            Assert.Equal((1, -1), (connection.GetCounter("counter"), connection.GetCounter("negative")));
            Assert.InRange(connection.GetHashTtl("negative"), TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));
            Assert.Equal(["a", "d", "b"], connection.GetRangeFromSet("set", 0, -1));
            Assert.InRange(connection.GetSetTtl("set"), TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));
            Assert.Equal(["2"], connection.GetAllItemsFromList("list"));
            Assert.Equal(TimeSpan.FromSeconds(-1), connection.GetListTtl("list"));
            Assert.Equal("v2", connection.GetValueFromHash("hash", "f2"));
            Assert.InRange(connection.GetHashTtl("hash"), TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));
            Assert.Equal(0, connection.GetSetCount("removed-set"));
            Assert.Null(connection.GetAllEntriesFromHash("removed-hash"));

            // The transaction's lock was released on commit.
            using (var other = storage.GetConnection())
            {
                // A zero timeout means this acquire only succeeds if the lock is already free;
                // otherwise the test fails here.
                other.AcquireDistributedLock("transaction-lock", TimeSpan.Zero).Dispose();
            }

            using (var transaction = connection.CreateWriteTransaction())
            {
                // A second transaction clears the expirations set earlier, and every TTL then
                // reads −1 second.
                transaction.PersistJob(jobId);
                transaction.PersistSet("set");
                transaction.PersistHash("hash");
                transaction.Commit();
            }
            Assert.Equal(TimeSpan.FromSeconds(-1), connection.GetHashTtl("job:" + jobId));
            Assert.Equal(TimeSpan.FromSeconds(-1), connection.GetSetTtl("set"));
            Assert.Equal(TimeSpan.FromSeconds(-1), connection.GetHashTtl("hash"));
        }

        [Theory, MemberData(nameof(Kinds))]
        public void TransactionNamingAGoneJobIsDiscardedWhole(string kind)
        {
            using var storage = CreateStorage(kind);
            using var connection = storage.GetConnection();

            using var transaction = connection.CreateWriteTransaction();
            transaction.AddToSet("set", "a");
            // "gone" was never created, so this write names a job that does not exist.
            transaction.SetJobState("gone", new EnqueuedState("q"));

            // Commit must throw, and the set write queued before it must not be applied either:
            // the whole transaction is discarded.
            Assert.Throws<InvalidOperationException>(() => transaction.Commit());
            Assert.Equal(0, connection.GetSetCount("set"));
            Assert.Null(connection.GetStateData("gone"));
        }

        [Fact]
        public void DisabledIntegrityChecksLetAWriteToAGoneJobThrough()
        {
            // With integrity checks off, a parameter can be written for a job id that has no job
            // data.
            using var storage = TestRedis.CreateStorage(new RedisStorageOptions { DisableJobIntegrityChecks = true });
            using var connection = storage.GetConnection();

            using var transaction = connection.CreateWriteTransaction();
            transaction.SetJobParameter("gone", "name", "value");
            transaction.Commit();

            Assert.Equal("value", connection.GetJobParameter("gone", "name"));
        }

        [Theory, MemberData(nameof(Kinds))]
        public void WritesUnderALostLockAreDiscardedWhole(string kind)
        {
            using var storage = CreateStorage(kind);
            using var connection = storage.GetConnection();

            // The lock key is deleted straight from Redis while the handle is still held, which
            // simulates losing the lock.
            using (connection.AcquireDistributedLock("lock", TimeSpan.FromSeconds(1)))
            {
                ((RedisConnection)connection).DatabaseFactory().KeyDelete("lock");

                using var transaction = connection.CreateWriteTransaction();
                transaction.AddToSet("set", "a");
                // Both the transaction commit and the connection's direct writes must fail while
                // the held lock is gone. The last lambda also runs CreateJobId, so either call in
                // it may throw.
                Assert.Throws<InvalidOperationException>(() => transaction.Commit());
                Assert.Throws<InvalidOperationException>(() => connection.SetRangeInHash("hash", new Dictionary<string, string> { ["f"] = "v" }));
                Assert.Throws<InvalidOperationException>(() => connection.SetJobParameter(TestRedis.CreateJobId(connection), "name", "value"));
            }

            // After the lock scope ends, neither the set nor the hash holds any data.
            Assert.Equal(0, connection.GetSetCount("set"));
            Assert.Equal(0, connection.GetHashCount("hash"));
        }

        [Fact]
        public void DefaultTransactionWritesEveryItemOfCommandsPastTheLengthLimit()
        {
            // A limit of 5 against 25 items makes each range command far longer than the limit.
            using var storage = TestRedis.CreateStorage(new RedisStorageOptions { MultiBulkLengthLimit = 5 });
            using var connection = storage.GetConnection();
            var items = Enumerable.Range(0, 25).Select(x => "item" + x).ToList();

            using (var transaction = connection.CreateWriteTransaction())
            {
                transaction.AddRangeToSet("set", items);
                transaction.SetRangeInHash("hash", items.Select(x => new KeyValuePair<string, string>(x, "value")));
                transaction.Commit();
            }
            using (var transaction = connection.CreateWriteTransaction())
            {
                // Null values for the first 20 fields must remove those fields, so only item20 to
                // item24 remain. Ordinal sorting keeps them in the same order as Skip(20).
                transaction.SetRangeInHash("hash", items.Take(20).Select(x => new KeyValuePair<string, string>(x, null)));
                transaction.Commit();
            }

            Assert.Equal(items.ToHashSet(), connection.GetAllItemsFromSet("set"));
            Assert.Equal(items.Skip(20), connection.GetAllEntriesFromHash("hash").Keys.Order());
        }
    }
}
