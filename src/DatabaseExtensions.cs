/*
 * Lets callers start a Pipeline straight from a Redis database.
 */
using StackExchange.Redis;

namespace Hangfire.Pro.Redis
{
    internal static class DatabaseExtensions
    {
        public static Pipeline CreatePipeline(this IDatabase database)
        {
            return new Pipeline(database);
        }
    }
}
