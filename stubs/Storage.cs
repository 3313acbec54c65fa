// Stand-in for the job host: the storage abstractions that src/ implements and the data it returns.
using System;
using System.Collections.Generic;
using System.Threading;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage.Monitoring;

namespace Hangfire.Storage
{
    /// <summary>
    /// Hangfire's IStorageConnection stops at the core members; GetUtcDateTime, the counted
    /// GetFirstByLowestScoreFromSet and the count, range, TTL and GetValueFromHash reads exist only
    /// on JobStorageConnection.
    /// </summary>
    public interface IStorageConnection : IDisposable
    {
        IWriteOnlyTransaction CreateWriteTransaction();
        IDisposable AcquireDistributedLock(string resource, TimeSpan timeout);
        string CreateExpiredJob(Job job, IDictionary<string, string> parameters, DateTime createdAt, TimeSpan expireIn);
        IFetchedJob FetchNextJob(string[] queues, CancellationToken cancellationToken);
        void SetJobParameter(string id, string name, string value);
        string GetJobParameter(string id, string name);
        JobData GetJobData(string jobId);
        StateData GetStateData(string jobId);
        void AnnounceServer(string serverId, ServerContext context);
        void RemoveServer(string serverId);
        void Heartbeat(string serverId);
        int RemoveTimedOutServers(TimeSpan timeOut);
        DateTime GetUtcDateTime();
        HashSet<string> GetAllItemsFromSet(string key);
        string GetFirstByLowestScoreFromSet(string key, double fromScore, double toScore);
        List<string> GetFirstByLowestScoreFromSet(string key, double fromScore, double toScore, int count);
        void SetRangeInHash(string key, IEnumerable<KeyValuePair<string, string>> keyValuePairs);
        Dictionary<string, string> GetAllEntriesFromHash(string key);
        long GetListCount(string key);
        long GetSetCount(string key);
        long GetSetCount(IEnumerable<string> keys, int limit);
        bool GetSetContains(string key, string value);
        List<string> GetRangeFromSet(string key, int startingFrom, int endingAt);
        List<string> GetRangeFromList(string key, int startingFrom, int endingAt);
        List<string> GetAllItemsFromList(string key);
        long GetHashCount(string key);
        long GetCounter(string key);
        TimeSpan GetHashTtl(string key);
        TimeSpan GetListTtl(string key);
        TimeSpan GetSetTtl(string key);
        string GetValueFromHash(string key, string name);
    }

    public abstract class JobStorageConnection : IStorageConnection
    {
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Every member is abstract here; in Hangfire's JobStorageConnection those beyond the
        /// interface are virtual and throw NotSupportedException unless a storage overrides them.
        /// </summary>
        public abstract IWriteOnlyTransaction CreateWriteTransaction();
        public abstract IDisposable AcquireDistributedLock(string resource, TimeSpan timeout);
        public abstract string CreateExpiredJob(Job job, IDictionary<string, string> parameters, DateTime createdAt, TimeSpan expireIn);
        public abstract IFetchedJob FetchNextJob(string[] queues, CancellationToken cancellationToken);
        public abstract void SetJobParameter(string id, string name, string value);
        public abstract string GetJobParameter(string id, string name);
        public abstract JobData GetJobData(string jobId);
        public abstract StateData GetStateData(string jobId);
        public abstract void AnnounceServer(string serverId, ServerContext context);
        public abstract void RemoveServer(string serverId);
        public abstract void Heartbeat(string serverId);
        public abstract int RemoveTimedOutServers(TimeSpan timeOut);
        public abstract DateTime GetUtcDateTime();
        public abstract HashSet<string> GetAllItemsFromSet(string key);
        public abstract string GetFirstByLowestScoreFromSet(string key, double fromScore, double toScore);
        public abstract List<string> GetFirstByLowestScoreFromSet(string key, double fromScore, double toScore, int count);
        public abstract void SetRangeInHash(string key, IEnumerable<KeyValuePair<string, string>> keyValuePairs);
        public abstract Dictionary<string, string> GetAllEntriesFromHash(string key);
        public abstract long GetListCount(string key);
        public abstract long GetSetCount(string key);
        public abstract long GetSetCount(IEnumerable<string> keys, int limit);
        public abstract bool GetSetContains(string key, string value);
        public abstract List<string> GetRangeFromSet(string key, int startingFrom, int endingAt);
        public abstract List<string> GetRangeFromList(string key, int startingFrom, int endingAt);
        public abstract List<string> GetAllItemsFromList(string key);
        public abstract long GetHashCount(string key);
        public abstract long GetCounter(string key);
        public abstract TimeSpan GetHashTtl(string key);
        public abstract TimeSpan GetListTtl(string key);
        public abstract TimeSpan GetSetTtl(string key);
        public abstract string GetValueFromHash(string key, string name);
    }

    /// <summary>
    /// Hangfire's IWriteOnlyTransaction lacks AddRangeToSet, RemoveSet and the expire and persist
    /// members for hashes, sets and lists; those are declared only on JobStorageTransaction.
    /// </summary>
    public interface IWriteOnlyTransaction : IDisposable
    {
        void Commit();
        void AcquireDistributedLock(string resource, TimeSpan timeout);
        string CreateJob(Job job, IDictionary<string, string> parameters, DateTime createdAt, TimeSpan expireIn);
        void ExpireJob(string jobId, TimeSpan expireIn);
        void PersistJob(string jobId);
        void SetJobState(string jobId, IState state);
        void AddJobState(string jobId, IState state);
        void SetJobParameter(string jobId, string name, string value);
        void AddToQueue(string queue, string jobId);
        void RemoveFromQueue(IFetchedJob fetchedJob);
        void IncrementCounter(string key);
        void IncrementCounter(string key, TimeSpan expireIn);
        void DecrementCounter(string key);
        void DecrementCounter(string key, TimeSpan expireIn);
        void AddToSet(string key, string value);
        void AddToSet(string key, string value, double score);
        void AddRangeToSet(string key, IList<string> items);
        void RemoveFromSet(string key, string value);
        void RemoveSet(string key);
        void InsertToList(string key, string value);
        void RemoveFromList(string key, string value);
        void TrimList(string key, int keepStartingFrom, int keepEndingAt);
        void SetRangeInHash(string key, IEnumerable<KeyValuePair<string, string>> keyValuePairs);
        void RemoveHash(string key);
        void ExpireHash(string key, TimeSpan expireIn);
        void ExpireSet(string key, TimeSpan expireIn);
        void ExpireList(string key, TimeSpan expireIn);
        void PersistHash(string key);
        void PersistSet(string key);
        void PersistList(string key);
    }

    /// <summary>
    /// In Hangfire, the members beyond the interface are virtual here and throw
    /// NotSupportedException when not overridden, rather than abstract.
    /// </summary>
    public abstract class JobStorageTransaction : IWriteOnlyTransaction
    {
        public virtual void Dispose()
        {
        }

        public abstract void Commit();
        public abstract void AcquireDistributedLock(string resource, TimeSpan timeout);
        public abstract string CreateJob(Job job, IDictionary<string, string> parameters, DateTime createdAt, TimeSpan expireIn);
        public abstract void ExpireJob(string jobId, TimeSpan expireIn);
        public abstract void PersistJob(string jobId);
        public abstract void SetJobState(string jobId, IState state);
        public abstract void AddJobState(string jobId, IState state);
        public abstract void SetJobParameter(string jobId, string name, string value);
        public abstract void AddToQueue(string queue, string jobId);
        public abstract void RemoveFromQueue(IFetchedJob fetchedJob);
        public abstract void IncrementCounter(string key);
        public abstract void IncrementCounter(string key, TimeSpan expireIn);
        public abstract void DecrementCounter(string key);
        public abstract void DecrementCounter(string key, TimeSpan expireIn);
        public abstract void AddToSet(string key, string value);
        public abstract void AddToSet(string key, string value, double score);
        public abstract void AddRangeToSet(string key, IList<string> items);
        public abstract void RemoveFromSet(string key, string value);
        public abstract void RemoveSet(string key);
        public abstract void InsertToList(string key, string value);
        public abstract void RemoveFromList(string key, string value);
        public abstract void TrimList(string key, int keepStartingFrom, int keepEndingAt);
        public abstract void SetRangeInHash(string key, IEnumerable<KeyValuePair<string, string>> keyValuePairs);
        public abstract void RemoveHash(string key);
        public abstract void ExpireHash(string key, TimeSpan expireIn);
        public abstract void ExpireSet(string key, TimeSpan expireIn);
        public abstract void ExpireList(string key, TimeSpan expireIn);
        public abstract void PersistHash(string key);
        public abstract void PersistSet(string key);
        public abstract void PersistList(string key);
    }

    public interface IMonitoringApi
    {
        IList<QueueWithTopEnqueuedJobsDto> Queues();
        IList<ServerDto> Servers();
        JobDetailsDto JobDetails(string jobId);
        StatisticsDto GetStatistics();
        JobList<EnqueuedJobDto> EnqueuedJobs(string queue, int from, int count);
        JobList<FetchedJobDto> FetchedJobs(string queue, int from, int count);
        JobList<ProcessingJobDto> ProcessingJobs(int from, int count);
        JobList<ScheduledJobDto> ScheduledJobs(int from, int count);
        JobList<SucceededJobDto> SucceededJobs(int from, int count);
        JobList<FailedJobDto> FailedJobs(int from, int count);
        JobList<DeletedJobDto> DeletedJobs(int from, int count);
        JobList<AwaitingJobDto> AwaitingJobs(int from, int count);
        long ScheduledCount();
        long EnqueuedCount(string queue);
        long FetchedCount(string queue);
        long FailedCount();
        long ProcessingCount();
        long SucceededListCount();
        long DeletedListCount();
        long AwaitingCount();
        IDictionary<DateTime, long> SucceededByDatesCount();
        IDictionary<DateTime, long> FailedByDatesCount();
        IDictionary<DateTime, long> DeletedByDatesCount();
        IDictionary<DateTime, long> HourlySucceededJobs();
        IDictionary<DateTime, long> HourlyFailedJobs();
        IDictionary<DateTime, long> HourlyDeletedJobs();
    }

    public abstract class JobStorageMonitor : IMonitoringApi
    {
        public abstract IList<QueueWithTopEnqueuedJobsDto> Queues();
        public abstract IList<ServerDto> Servers();
        public abstract JobDetailsDto JobDetails(string jobId);
        public abstract StatisticsDto GetStatistics();
        public abstract JobList<EnqueuedJobDto> EnqueuedJobs(string queue, int from, int count);
        public abstract JobList<FetchedJobDto> FetchedJobs(string queue, int from, int count);
        public abstract JobList<ProcessingJobDto> ProcessingJobs(int from, int count);
        public abstract JobList<ScheduledJobDto> ScheduledJobs(int from, int count);
        public abstract JobList<SucceededJobDto> SucceededJobs(int from, int count);
        public abstract JobList<FailedJobDto> FailedJobs(int from, int count);
        public abstract JobList<DeletedJobDto> DeletedJobs(int from, int count);
        public abstract JobList<AwaitingJobDto> AwaitingJobs(int from, int count);
        public abstract long ScheduledCount();
        public abstract long EnqueuedCount(string queue);
        public abstract long FetchedCount(string queue);
        public abstract long FailedCount();
        public abstract long ProcessingCount();
        public abstract long SucceededListCount();
        public abstract long DeletedListCount();
        public abstract long AwaitingCount();
        public abstract IDictionary<DateTime, long> SucceededByDatesCount();
        public abstract IDictionary<DateTime, long> FailedByDatesCount();
        public abstract IDictionary<DateTime, long> DeletedByDatesCount();
        public abstract IDictionary<DateTime, long> HourlySucceededJobs();
        public abstract IDictionary<DateTime, long> HourlyFailedJobs();
        public abstract IDictionary<DateTime, long> HourlyDeletedJobs();
    }

    public interface IFetchedJob : IDisposable
    {
        string JobId { get; }
        /// <summary>
        /// Hangfire's IFetchedJob has no Queue property; it offers only JobId, RemoveFromQueue and
        /// Requeue.
        /// </summary>
        string Queue { get; }
        void RemoveFromQueue();
        void Requeue();
    }

    public class JobData
    {
        /// <summary>
        /// Hangfire's JobData also carries the job's InvocationData.
        /// </summary>
        public Job Job { get; set; }
        public DateTime CreatedAt { get; set; }
        public string State { get; set; }
        public JobLoadException LoadException { get; set; }
        public IDictionary<string, string> ParametersSnapshot { get; set; }
    }

    public class StateData
    {
        public string Name { get; set; }
        public string Reason { get; set; }
        public IDictionary<string, string> Data { get; set; }
    }

    public class JobLoadException(string message, Exception innerException) : Exception(message, innerException);

    /// <summary>
    /// Hangfire's exception also exposes the resource as a Resource property; here it appears only
    /// in the message.
    /// </summary>
    public class DistributedLockTimeoutException(string resource)
        : TimeoutException($"Timeout expired while acquiring the distributed lock on the '{resource}' resource.");
}
