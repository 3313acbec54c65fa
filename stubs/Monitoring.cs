// Stand-in for the job host: the dashboard's data objects that RedisMonitoringApi fills.
using System;
using System.Collections.Generic;
using Hangfire.Common;
using Hangfire.Storage;

namespace Hangfire.Storage.Monitoring
{
    public class JobList<T>(IEnumerable<KeyValuePair<string, T>> source) : List<KeyValuePair<string, T>>(source);

    public class StatisticsDto
    {
        public long Servers { get; set; }
        public long Queues { get; set; }
        public long Enqueued { get; set; }
        public long Scheduled { get; set; }
        public long Processing { get; set; }
        public long Succeeded { get; set; }
        public long Failed { get; set; }
        public long Deleted { get; set; }
        public long Recurring { get; set; }
        public long Retries { get; set; }
        public long Awaiting { get; set; }
    }

    public class ServerDto
    {
        public string Name { get; set; }
        public int WorkersCount { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? Heartbeat { get; set; }
        public IList<string> Queues { get; set; }
    }

    public class QueueWithTopEnqueuedJobsDto
    {
        public string Name { get; set; }
        public long Length { get; set; }
        public long Fetched { get; set; }
        public JobList<EnqueuedJobDto> FirstJobs { get; set; }
    }

    /// <summary>
    /// What every job row of the dashboard shows: the job, or why it could not be loaded.
    /// </summary>
    public abstract class JobDto
    {
        public Job Job { get; set; }
        public InvocationData InvocationData { get; set; }
        public JobLoadException LoadException { get; set; }
    }

    public abstract class StateJobDto : JobDto
    {
        public IDictionary<string, string> StateData { get; set; }
    }

    public class EnqueuedJobDto : StateJobDto
    {
        public string State { get; set; }
        public DateTime? EnqueuedAt { get; set; }
        public bool InEnqueuedState { get; set; }
    }

    public class FetchedJobDto : JobDto
    {
        public string State { get; set; }
        public DateTime? FetchedAt { get; set; }
    }

    public class ProcessingJobDto : StateJobDto
    {
        public string ServerId { get; set; }
        public DateTime? StartedAt { get; set; }
        public bool InProcessingState { get; set; }
    }

    public class ScheduledJobDto : StateJobDto
    {
        public DateTime EnqueueAt { get; set; }
        public DateTime? ScheduledAt { get; set; }
        public bool InScheduledState { get; set; }
    }

    public class SucceededJobDto : StateJobDto
    {
        public string Result { get; set; }
        public long? TotalDuration { get; set; }
        public DateTime? SucceededAt { get; set; }
        public bool InSucceededState { get; set; }
    }

    public class FailedJobDto : StateJobDto
    {
        public string Reason { get; set; }
        public DateTime? FailedAt { get; set; }
        public string ExceptionType { get; set; }
        public string ExceptionMessage { get; set; }
        public string ExceptionDetails { get; set; }
        public bool InFailedState { get; set; }
    }

    public class DeletedJobDto : StateJobDto
    {
        public DateTime? DeletedAt { get; set; }
        public bool InDeletedState { get; set; }
    }

    public class AwaitingJobDto : StateJobDto
    {
        public DateTime? AwaitingAt { get; set; }
        public bool InAwaitingState { get; set; }
        public string ParentStateName { get; set; }
    }

    public class JobDetailsDto : JobDto
    {
        public DateTime? CreatedAt { get; set; }
        public DateTime? ExpireAt { get; set; }
        public IDictionary<string, string> Properties { get; set; }
        public IList<StateHistoryDto> History { get; set; }
    }

    public class StateHistoryDto
    {
        public string StateName { get; set; }
        public string Reason { get; set; }
        public DateTime CreatedAt { get; set; }
        public IDictionary<string, string> Data { get; set; }
    }
}
