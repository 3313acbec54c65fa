using System;
using System.Collections.Generic;
using System.ComponentModel;
using Hangfire.Annotations;
using Hangfire.Pro.Redis;

namespace Hangfire
{
#pragma warning disable 618
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class RedisStorageGlobalConfigurationExtensions
    {
        public static IGlobalConfiguration<RedisStorage> UseRedisStorage(
            [NotNull] this IGlobalConfiguration globalConfiguration)
        {
            if (globalConfiguration == null)
            {
                throw new ArgumentNullException(nameof(globalConfiguration));
            }

            var storage = new RedisStorage();
            // UseStorage returns the configuration typed to RedisStorage, so later chained calls
            // can reach the storage.
            return globalConfiguration.UseStorage(storage);
        }

        public static IGlobalConfiguration<RedisStorage> UseRedisStorage(
            [NotNull] this IGlobalConfiguration globalConfiguration,
            [NotNull] string configuration)
        {
            if (globalConfiguration == null)
            {
                throw new ArgumentNullException(nameof(globalConfiguration));
            }

            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            var storage = new RedisStorage(configuration);
            return globalConfiguration.UseStorage(storage);
        }

        public static IGlobalConfiguration<RedisStorage> UseRedisStorage(
            [NotNull] this IGlobalConfiguration globalConfiguration,
            [NotNull] string configuration,
            [NotNull] RedisStorageOptions options)
        {
            if (globalConfiguration == null)
            {
                throw new ArgumentNullException(nameof(globalConfiguration));
            }

            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            var storage = new RedisStorage(configuration, options);
            return globalConfiguration.UseStorage(storage);
        }

        /// <summary>
        /// Each key is an INFO field name and each value is its dashboard title. Note that
        /// GetInfoMetric receives the title first and the field name second.
        /// </summary>
        public static IGlobalConfiguration UseRedisMetrics(
            [NotNull] this IGlobalConfiguration configuration,
            [NotNull] IEnumerable<KeyValuePair<string, string>> metrics)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (metrics == null)
            {
                throw new ArgumentNullException(nameof(metrics));
            }

            // One dashboard metric is registered per pair, in the order the sequence enumerates
            // them.
            foreach (var metric in metrics)
            {
                configuration.UseDashboardMetric(RedisStorage.GetInfoMetric(metric.Value, metric.Key));
            }

            return configuration;
        }

        public static IGlobalConfiguration UseRedisMetrics(
            [NotNull] this IGlobalConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // The default metric set covers six INFO fields: version, uptime, client count,
            // current and peak memory, and pub/sub channel count.
            return configuration.UseRedisMetrics(new Dictionary<string, string>
            {
                { "redis_version", "Redis Version" },
                { "uptime_in_days", "Uptime (days)" },
                { "connected_clients", "Connections" },
                { "used_memory_human", "Memory Usage" },
                { "used_memory_peak_human", "Peak Memory Usage" },
                { "pubsub_channels", "Pub/Sub Channels" }
            });
        }
    }
#pragma warning restore 618
}
