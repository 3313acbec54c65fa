using System;
using System.Net.Security;

namespace Hangfire.Pro.Redis
{
    public class RedisStorageOptions
    {
        public RedisStorageOptions()
        {
            // The hash tag in braces puts every key of the storage into one cluster hash slot, so
            // transactions and scripts can span all of them.
            Prefix = "{jobs}:";
            MultiplexerPoolSize = 1;
            CheckCertificateRevocation = true;
            MaxSucceededListLength = 500;
            MaxDeletedListLength = 500;
            MaxStateHistoryLength = RedisTransaction.DefaultMaxStateHistoryLength;
            InvisibilityTimeout = TimeSpan.FromMinutes(5);
            MultiBulkLengthLimit = 10000;
        }

        /// <summary>
        /// Prepended to every key and channel name; it ends in ':' since names are appended as
        /// "queue:...", "job:..." and so on.
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// The database number; null takes the one of the configuration string.
        /// </summary>
        public int? Database { get; set; }

        public int MultiplexerPoolSize { get; set; }
        public bool RelyOnInternalReconnects { get; set; }
        public bool CheckCertificateRevocation { get; set; }
        public LocalCertificateSelectionCallback CertificateSelection { get; set; }
        public RemoteCertificateValidationCallback CertificateValidation { get; set; }
        public int MaxSucceededListLength { get; set; }
        public int MaxDeletedListLength { get; set; }
        public int MaxStateHistoryLength { get; set; }

        /// <summary>
        /// How long a fetched job may stay unchanged before the fetched jobs watcher requeues it.
        /// </summary>
        public TimeSpan InvisibilityTimeout { get; set; }

        public bool UseExperimentalTransactions { get; set; }
        public bool UseExperimentalFaultDetector { get; set; }
        public bool UseLegacyTransactions { get; set; }
        public bool DisableJobIntegrityChecks { get; set; }

        /// <summary>
        /// The most arguments a single command of the default transaction may carry.
        /// </summary>
        public int MultiBulkLengthLimit { get; set; }

        public bool DisableSimpleFetch { get; set; }
        public bool DisableFetchSemaphores { get; set; }
    }
}
