/*
 * Writes sets, a list, a hash and a counter, then checks each read method of the connection
 * against them. The checks cover score ranges, limits, ordering, missing keys and keys without
 * expiry.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class ReadApiTests
    {
        [Fact]
        public void ReadsWhatTheHostWrote()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            using (var transaction = connection.CreateWriteTransaction())
            {
                // The scores a=3, b=1, c=2 give the ascending score order b, c, a, which the range
                // and lowest-score reads below depend on.
                transaction.AddToSet("set", "a", 3);
                transaction.AddToSet("set", "b", 1);
                transaction.AddToSet("set", "c", 2);
                transaction.AddToSet("other", "x");
                // Each insert goes to the head of the list, so it reads back 3, 2, 1.
                transaction.InsertToList("list", "1");
                transaction.InsertToList("list", "2");
                transaction.InsertToList("list", "3");
                transaction.IncrementCounter("counter");
                transaction.IncrementCounter("counter");
                transaction.Commit();
            }
            connection.SetRangeInHash("hash", new Dictionary<string, string> { ["f1"] = "v1", ["f2"] = "v2" });
            // A null value removes the field, leaving only f1.
            connection.SetRangeInHash("hash", new Dictionary<string, string> { ["f2"] = null });

            Assert.Equal(["a", "b", "c"], connection.GetAllItemsFromSet("set"));
            Assert.Equal("b", connection.GetFirstByLowestScoreFromSet("set", 0, 10));
            // No member scores between 4 and 10, since the highest score is 3.
            Assert.Null(connection.GetFirstByLowestScoreFromSet("set", 4, 10));
            Assert.Equal(["b", "c"], connection.GetFirstByLowestScoreFromSet("set", 0, 10, 2));
            Assert.Equal(3, connection.GetSetCount("set"));
            // Counts add across keys, 3 + 1 = 4, and the limit of 3 caps the second call.
            Assert.Equal(4, connection.GetSetCount(["set", "other"], 10));
            Assert.Equal(3, connection.GetSetCount(["set", "other"], 3));
            Assert.True(connection.GetSetContains("set", "a"));
            Assert.False(connection.GetSetContains("set", "x"));
            // Indexes 1 to 2 are inclusive ranks by ascending score, giving c then a.
            Assert.Equal(["c", "a"], connection.GetRangeFromSet("set", 1, 2));
            Assert.Equal(3, connection.GetListCount("list"));
            Assert.Equal(["3", "2"], connection.GetRangeFromList("list", 0, 1));
            Assert.Equal(["3", "2", "1"], connection.GetAllItemsFromList("list"));
            Assert.Equal(new Dictionary<string, string> { ["f1"] = "v1" }, connection.GetAllEntriesFromHash("hash"));
            Assert.Null(connection.GetAllEntriesFromHash("missing"));
            Assert.Equal("v1", connection.GetValueFromHash("hash", "f1"));
            Assert.Equal(1, connection.GetHashCount("hash"));
            Assert.Equal(2, connection.GetCounter("counter"));
            Assert.Equal(0, connection.GetCounter("missing"));
            // A hash with no expiry and a missing list both report minus one second.
            Assert.Equal(TimeSpan.FromSeconds(-1), connection.GetHashTtl("hash"));
            Assert.Equal(TimeSpan.FromSeconds(-1), connection.GetListTtl("missing"));
        }
    }
}
