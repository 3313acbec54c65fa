/*
 * Checks distributed locks. The same connection may take a held lock again, while another
 * connection waits or times out. A held lock's Redis key has its expiry pushed forward until
 * release, and the key is deleted when the lock is released.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Hangfire.Storage;
using Xunit;

namespace Hangfire.Pro.Redis.Tests
{
    public class LockTests
    {
        [Fact]
        public async Task LockIsReentrantAndASecondOwnerWaitsForIt()
        {
            using var storage = TestRedis.CreateStorage();
            using var first = storage.GetConnection();
            using var second = storage.GetConnection();

            var held = first.AcquireDistributedLock("resource", TimeSpan.FromSeconds(1));
            // Disposing this inner acquisition leaves the outer hold in place, as the timeout on
            // the next line shows.
            first.AcquireDistributedLock("resource", TimeSpan.Zero).Dispose();
            Assert.Throws<DistributedLockTimeoutException>(() => second.AcquireDistributedLock("resource", TimeSpan.FromMilliseconds(500)));

            var waiting = Task.Run(() => second.AcquireDistributedLock("resource", TimeSpan.FromSeconds(20)));
            await Task.Delay(500);
            Assert.False(waiting.IsCompleted);
            held.Dispose();

            (await waiting.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        }

        [Fact]
        public void HeldLockIsExtended()
        {
            using var storage = TestRedis.CreateStorage();
            using var connection = storage.GetConnection();
            var database = ((RedisConnection)connection).DatabaseFactory();

            using (connection.AcquireDistributedLock("resource", TimeSpan.FromSeconds(1)))
            {
                database.KeyExpire("resource", TimeSpan.FromSeconds(30));
                var watch = Stopwatch.StartNew();
                // Polls until the time to live, cut to 30 seconds just above, rises past 40
                // seconds. The 25 second cap keeps the loop from hanging if it never does.
                while (database.KeyTimeToLive("resource") < TimeSpan.FromSeconds(40) && watch.Elapsed < TimeSpan.FromSeconds(25))
                {
                    Thread.Sleep(500);
                }

                Assert.True(database.KeyTimeToLive("resource") > TimeSpan.FromSeconds(40));
            }

            Assert.False(database.KeyExists("resource"));
        }
    }
}
