// The start: does the job host's part for one job, through the storage as it was registered.
// Usage: dotnet run --project examples/Start -- [redis configuration, default localhost]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Hangfire;
using Hangfire.Common;
using Hangfire.Dashboard;
using Hangfire.Pro.Redis;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;

// Keeps the storage and metrics registered by UseRedisStorage and UseRedisMetrics; the dashboard
// page built near the end reads Storage from it.
var configuration = new GlobalConfiguration();
// The first argument, if given, is the Redis configuration; Entry is the registered storage
// object, which the using below disposes.
var storage = configuration.UseRedisStorage(args.Length > 0 ? args[0] : "localhost", new RedisStorageOptions()).Entry;
// The Redis Version lookup near the end depends on this, since First throws if no registered
// metric has that title.
configuration.UseRedisMetrics();

try
{
    using (storage)
    using (var connection = storage.GetConnection())
    {
        var monitoring = storage.GetMonitoringApi();
        // Keyed by state name so ChangeState can look up a handler; two handlers sharing one name
        // would make ToDictionary throw.
        var handlers = storage.GetStateHandlers().ToDictionary(x => x.StateName);
        var succeededBefore = monitoring.GetStatistics().Succeeded;
        const string serverId = "example-server";
        connection.AnnounceServer(serverId, new ServerContext { WorkerCount = 1, Queues = ["default"] });

        // Add is static, so the later Invoke passes a null target; the arguments 2 and 3 give 5.
        var job = new Job(typeof(Program), typeof(Program).GetMethod(nameof(Program.Add)), [2, 3], "default");
        var jobId = connection.CreateExpiredJob(job, new Dictionary<string, string>(), DateTime.UtcNow, TimeSpan.FromHours(1));
        // Null means the job has no state yet, so the first ChangeState unapplies nothing.
        string currentState = null;

        // As the host does on a state change: the old state's handler is unapplied and the new
        // one's applied, in the same transaction that sets the state.
        void ChangeState(IWriteOnlyTransaction transaction, IState state)
        {
            if (currentState != null && handlers.TryGetValue(currentState, out var old)) old.Unapply(new ApplyStateContext(jobId), transaction);
            transaction.SetJobState(jobId, state);
            if (handlers.TryGetValue(state.Name, out var handler)) handler.Apply(new ApplyStateContext(jobId), transaction);
            currentState = state.Name;
        }

        using (var transaction = connection.CreateWriteTransaction())
        {
            ChangeState(transaction, new EnqueuedState("default"));
            // Pushed in the same transaction as the Enqueued state, so neither is written until
            // Commit.
            transaction.AddToQueue("default", jobId);
            transaction.Commit();
        }

        // From here fetchedJob.JobId names whatever job the queue handed out; disposal comes at
        // the end of the block, after the transaction that removes it has committed.
        using var fetchedJob = connection.FetchNextJob(["default"], CancellationToken.None);
        using (var transaction = connection.CreateWriteTransaction())
        {
            ChangeState(transaction, new ProcessingState(serverId, "worker-1"));
            transaction.Commit();
        }

        var data = connection.GetJobData(fetchedJob.JobId);
        var result = data.Job.Method.Invoke(null, data.Job.Args);
        Console.WriteLine($"Job {fetchedJob.JobId}: {data.Job.Method.Name}({string.Join(", ", data.Job.Args)}) = {result}");

        using (var transaction = connection.CreateWriteTransaction())
        {
            // Unapplies the Processing handler if one exists, then applies the Succeeded one,
            // which pushes the id onto the succeeded list; latency and duration are passed as 0.
            ChangeState(transaction, new SucceededState(result, 0, 0));
            transaction.IncrementCounter("stats:succeeded");
            transaction.RemoveFromQueue(fetchedJob);
            transaction.Commit();
        }

        connection.Heartbeat(serverId);
        Console.WriteLine($"Servers while announced: {string.Join(", ", monitoring.Servers().Select(x => x.Name))}");
        // Removed after the server listing and before the statistics are read.
        connection.RemoveServer(serverId);

        var statistics = monitoring.GetStatistics();
        Console.WriteLine($"Statistics: succeeded {statistics.Succeeded} (before: {succeededBefore}), enqueued {statistics.Enqueued}, processing {statistics.Processing}, servers {statistics.Servers}");
        var details = monitoring.JobDetails(jobId);
        Console.WriteLine($"History: {string.Join(", ", details.History.Reverse().Select(x => x.StateName))}");
        var metric = configuration.Metrics.First(x => x.Title == "Redis Version");
        Console.WriteLine($"{metric.Title}: {metric.Func(new DashboardPage(configuration.Storage)).Value}");
    }
    return 0;
}
catch (Exception ex)
{
    // Any exception, a missing metric included, ends here with exit code 1.
    Console.Error.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    return 1;
}

internal partial class Program
{
    public static int Add(int a, int b) => a + b;
}
