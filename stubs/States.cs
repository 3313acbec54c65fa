// Stand-in for the job host: its job states, each giving the fields that the dashboard reads back,
// and the state handler contract that src/ implements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Hangfire.Common;
using Hangfire.Storage;

namespace Hangfire.States
{
    public interface IState
    {
        /// <summary>
        /// Hangfire's IState also has IsFinal and IgnoreJobLoadException, which this one lacks.
        /// </summary>
        string Name { get; }
        string Reason { get; }
        Dictionary<string, string> SerializeData();
    }

    public interface IStateHandler
    {
        string StateName { get; }
        void Apply(ApplyStateContext context, IWriteOnlyTransaction transaction);
        void Unapply(ApplyStateContext context, IWriteOnlyTransaction transaction);
    }

    public class ApplyStateContext(string jobId)
    {
        /// <summary>
        /// Only the job id is carried; Hangfire's context also gives the background job, the new
        /// state and the old state's name.
        /// </summary>
        public string JobId { get; } = jobId;
    }

    /// <summary>
    /// A state with its name, reason and the fields it stores; fields without a value are left out.
    /// </summary>
    public abstract class State(string name) : IState
    {
        public string Name { get; } = name;
        public string Reason { get; set; }

        public abstract Dictionary<string, string> SerializeData();

        protected static Dictionary<string, string> Data(params (string Key, object Value)[] fields) => fields
            .Where(x => x.Value != null)
            .ToDictionary(x => x.Key, x => x.Value is DateTime date ? JobHelper.SerializeDateTime(date) : Convert.ToString(x.Value, System.Globalization.CultureInfo.InvariantCulture));
    }

    public class EnqueuedState(string queue) : State(StateName)
    {
        public const string StateName = "Enqueued";

        /// <summary>
        /// Times are taken at each SerializeData call, so two calls give different values;
        /// Hangfire's states fix them when constructed.
        /// </summary>
        public override Dictionary<string, string> SerializeData() => Data(("EnqueuedAt", DateTime.UtcNow), ("Queue", queue));
    }

    public class ScheduledState(DateTime enqueueAt) : State(StateName)
    {
        public const string StateName = "Scheduled";

        public override Dictionary<string, string> SerializeData() => Data(("EnqueueAt", enqueueAt), ("ScheduledAt", DateTime.UtcNow));
    }

    public class ProcessingState(string serverId, string workerId) : State(StateName)
    {
        public const string StateName = "Processing";

        public override Dictionary<string, string> SerializeData() => Data(("StartedAt", DateTime.UtcNow), ("ServerId", serverId), ("WorkerId", workerId));
    }

    public class SucceededState(object result, long latency, long performanceDuration) : State(StateName)
    {
        public const string StateName = "Succeeded";

        public override Dictionary<string, string> SerializeData() => Data(
            ("SucceededAt", DateTime.UtcNow),
            ("PerformanceDuration", performanceDuration),
            ("Latency", latency),
            ("Result", result == null ? null : JsonSerializer.Serialize(result, result.GetType())));
    }

    public class FailedState(Exception exception) : State(StateName)
    {
        public const string StateName = "Failed";

        public override Dictionary<string, string> SerializeData() => Data(
            ("FailedAt", DateTime.UtcNow),
            ("ExceptionType", exception.GetType().FullName),
            ("ExceptionMessage", exception.Message),
            ("ExceptionDetails", exception.ToString()));
    }

    public class DeletedState(Exception exception = null) : State(StateName)
    {
        public const string StateName = "Deleted";

        public override Dictionary<string, string> SerializeData() => Data(("DeletedAt", DateTime.UtcNow), ("Exception", exception?.Message));
    }

    public class AwaitingState(string parentId, string options) : State(StateName)
    {
        public const string StateName = "Awaiting";

        public override Dictionary<string, string> SerializeData() => Data(("ParentId", parentId), ("Options", options));
    }
}
