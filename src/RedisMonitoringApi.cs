/*
 * Reads Hangfire job storage state from Redis for the monitoring dashboard: counters, paged job
 * lists, servers, queues, single-job details and hourly or daily timeline statistics. Each query
 * method calls the injected factory for an IDatabase and reads with PreferReplica in most places,
 * so results may trail recent writes on the primary. Paged lists first take a range of job ids
 * from a sorted set or list, then batch hash reads for each job and its state through a pipeline
 * whose callbacks fill local dictionaries during Execute, and only after Execute are the DTOs
 * built. Nothing is kept between calls except the factory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Hangfire.Annotations;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Hangfire.States;
using StackExchange.Redis;

namespace Hangfire.Pro.Redis;

using Hangfire.Common;

internal class RedisMonitoringApi : JobStorageMonitor
{
    /// <summary>
    /// Invoked once per query, or several times in some methods, rather than caching one IDatabase,
    /// so each call works with whatever database the factory returns at that moment.
    /// </summary>
    private readonly Func<IDatabase> _databaseFactory;

    public RedisMonitoringApi([NotNull] Func<IDatabase> databaseFactory)
    {
        // A null factory fails here, at construction, rather than on the first dashboard query.
        _databaseFactory = databaseFactory ?? throw new ArgumentNullException(nameof(databaseFactory));
    }

    /// <summary>
    /// Counts members of the "schedule" sorted set; ScheduledJobs pages through the same key.
    /// </summary>
    public override long ScheduledCount() =>
        _databaseFactory().SortedSetLength("schedule", flags: DefaultFlags);

    public override long EnqueuedCount([NotNull] string queue)
    {
        // Empty and whitespace-only names are rejected as well as null, all with
        // ArgumentNullException.
        if (string.IsNullOrWhiteSpace(queue))
        {
            throw new ArgumentNullException(nameof(queue), "Value cannot be null or whitespace.");
        }

        // Enqueued job ids for a queue live in the list "queue:<name>"; a missing key gives length
        // 0.
        return _databaseFactory().ListLength("queue:" + queue, DefaultFlags);
    }

    public override long FetchedCount([NotNull] string queue)
    {
        if (string.IsNullOrWhiteSpace(queue))
        {
            throw new ArgumentNullException(nameof(queue), "Value cannot be null or whitespace.");
        }

        // Jobs taken from a queue are held in the companion list "queue:<name>:dequeued", which
        // FetchedJobs pages through.
        return _databaseFactory().ListLength($"queue:{queue}:dequeued", DefaultFlags);
    }

    public override long FailedCount() =>
        _databaseFactory().SortedSetLength("failed", flags: DefaultFlags);

    public override long ProcessingCount() =>
        _databaseFactory().SortedSetLength("processing", flags: DefaultFlags);

    public override long DeletedListCount() =>
        _databaseFactory().ListLength("deleted", DefaultFlags);

    public override long SucceededListCount() =>
        _databaseFactory().ListLength("succeeded", DefaultFlags);

    public override long AwaitingCount() =>
        _databaseFactory().SortedSetLength("awaiting", flags: DefaultFlags);

    /// <summary>
    /// Rank range is inclusive on both ends: from = 10, count = 10 asks for ranks 10..19 of
    /// "processing" in ascending score order.
    /// </summary>
    public override JobList<ProcessingJobDto> ProcessingJobs(int from, int count)
    {
        var jobIds = _databaseFactory()
            .SortedSetRangeByRank("processing", from, from + count - 1, flags: DefaultFlags)
            .ToStringArray();

        // The state array follows ProcessingStateProperties: 0 StartedAt, 1 ServerName, 2
        // ServerId, 3 State, 4 WorkerId. ServerId falls back to ServerName, then to an empty
        // string. InProcessingState is true only if the state hash still names the Processing
        // state.
        return GetJobsWithProperties(jobIds, null, ProcessingStateProperties, (job, data, ex, _, state) => new ProcessingJobDto
        {
            ServerId = state[2] ?? state[1] ?? string.Empty,
            Job = job,
            InvocationData = data,
            LoadException = ex,
            StateData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["StartedAt"] = state[0],
                ["ServerId"] = state[2] ?? state[1] ?? string.Empty,
                ["WorkerId"] = state[4]
            },
            StartedAt = JobHelper.DeserializeNullableDateTime(state[0]),
            InProcessingState = ProcessingState.StateName.Equals(state[3], StringComparison.OrdinalIgnoreCase)
        });
    }

    /// <summary>
    /// Reads ids and scores together, because the score is the time the job should be enqueued and
    /// is not stored in the fields read below.
    /// </summary>
    public override JobList<ScheduledJobDto> ScheduledJobs(int from, int count)
    {
        var interimCollection = _databaseFactory()
            .SortedSetRangeByRankWithScores("schedule", from, from + count - 1, flags: DefaultFlags)
            .Select(job =>
            {
                var id = job.Element.ToString();
                // Members may carry a prefix before the first colon; only the text after it is the
                // job id, so "x:42" becomes "42" and "42" stays as is.
                var start = id.IndexOf(':');

                if (start >= 0)
                {
                    id = id.Substring(start + 1);
                }
                return Tuple.Create(id, job.Score);
            }).ToArray();

        // With nothing in the page, the method returns before creating an empty pipeline.
        if (interimCollection.Length == 0)
        {
            return new JobList<ScheduledJobDto>(new List<KeyValuePair<string, ScheduledJobDto>>());
        }

        // Both maps are keyed by the stripped id, and Dictionary.Add throws on a repeat, so
        // stripped ids must be unique within one page.
        var jobs = new Dictionary<string, string[]>();
        var states = new Dictionary<string, string[]>();

        var pipeline = _databaseFactory().CreatePipeline();

        foreach (var job in interimCollection)
        {
            pipeline.Add(
                x => x.HashGetAsync("job:" + job.Item1, ["Type", "Method", "ParameterTypes", "Arguments", "HX-Queue"], DefaultFlags),
                x => jobs.Add(job.Item1, x.Result.ToStringArray()));
            pipeline.Add(
                x => x.HashGetAsync("job:" + job.Item1 + ":state", ["State", "ScheduledAt", "EnqueueAt"], DefaultFlags),
                x => states.Add(job.Item1, x.Result.ToStringArray()));
        }

        // The dictionaries are filled only by the callbacks, so they must not be read before
        // Execute returns.
        pipeline.Execute();

        // Now load them all
        return new JobList<ScheduledJobDto>(interimCollection.Select(job =>
        {
            // Initializer order matters: jobProperties is reassigned by each TryGetValue, so after
            // InScheduledState it holds the state array, or null if none was read, and StateData
            // depends on that. EnqueueAt comes from the score cast to long, which drops any
            // fraction before conversion.
            var dto = new ScheduledJobDto()
            {
                EnqueueAt = JobHelper.FromTimestamp((long)job.Item2),
                Job = jobs.TryGetValue(job.Item1, out var jobProperties)
                    ? TryToGetJob(jobProperties[0], jobProperties[1], jobProperties[2], jobProperties[3], jobProperties[4], out var data, out var ex)
                    : TryToGetJob(null, null, null, null, null, out data, out ex),
                ScheduledAt = states.TryGetValue(job.Item1, out jobProperties) && jobProperties.Length > 1 ? JobHelper.DeserializeNullableDateTime(jobProperties[1]) : null,
                InScheduledState = states.TryGetValue(job.Item1, out jobProperties) && ScheduledState.StateName.Equals(jobProperties[0], StringComparison.OrdinalIgnoreCase),
                InvocationData = data,
                LoadException = ex,
                StateData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["EnqueueAt"] = jobProperties?[2], ["ScheduledAt"] = jobProperties?[1] }
            };
            return new KeyValuePair<string, ScheduledJobDto>(job.Item1, dto);
        }).ToList());
    }

    /// <summary>
    /// Lists registered servers with worker count, start time, heartbeat and queues, in a single
    /// pipelined round trip after reading the set.
    /// </summary>
    public override IList<ServerDto> Servers()
    {
        var serverIds = _databaseFactory()
            .SetMembers("servers", DefaultFlags)
            .ToStringArray();

        // An empty "servers" set returns straight away and skips the pipeline.
        if (serverIds.Length == 0)
        {
            return new List<ServerDto>();
        }

        // The result is projected from serverIds, so this ordinal sort fixes the returned order;
        // set members come back in no set order.
        Array.Sort(serverIds, StringComparer.Ordinal);

        var details = new Dictionary<string, string[]>();
        var queueDetails = new Dictionary<string, string[]>();

        var pipeline = _databaseFactory().CreatePipeline();

        foreach (var name in serverIds)
        {
            pipeline.Add(
                x => x.HashGetAsync($"server:{name}", ["WorkerCount", "StartedAt", "Heartbeat"], DefaultFlags),
                x => details.Add(name, x.Result.ToStringArray()));
            pipeline.Add(
                x => x.ListRangeAsync($"server:{name}:queues", flags: DefaultFlags),
                x => queueDetails.Add(name, x.Result.ToStringArray()));
        }

        pipeline.Execute();

        return serverIds.Select(x => new ServerDto
        {
            Name = x,
            WorkersCount = int.Parse(details[x][0], NumberFormatInfo.InvariantInfo),
            StartedAt = JobHelper.DeserializeNullableDateTime(details[x][1]) ?? DateTime.MinValue,
            Heartbeat = JobHelper.DeserializeNullableDateTime(details[x][2]),
            Queues = queueDetails[x]
        }).ToList();
    }

    public override JobList<FailedJobDto> FailedJobs(int from, int count)
    {
        // Descending order puts the highest scores first, so from = 0 gives the top-scored failed
        // entries.
        var failedJobIds = _databaseFactory()
            .SortedSetRangeByRank("failed", from, from + count - 1, Order.Descending, DefaultFlags)
            .ToStringArray();

        // The state array follows FailedStateProperties: 0 FailedAt, 1 ExceptionType, 2
        // ExceptionMessage, 3 ExceptionDetails, 4 State, 5 Reason.
        return GetJobsWithProperties(failedJobIds, null, FailedStateProperties,
            (job, data, ex, _, state) => new FailedJobDto
            {
                Job = job,
                Reason = state[5],
                FailedAt = JobHelper.DeserializeNullableDateTime(state[0]),
                ExceptionType = state[1],
                ExceptionMessage = state[2],
                ExceptionDetails = state[3],
                InFailedState = FailedState.StateName.Equals(state[4], StringComparison.OrdinalIgnoreCase),
                InvocationData = data,
                LoadException = ex,
                StateData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["FailedAt"] = state[0],
                    ["ExceptionType"] = state[1],
                    ["ExceptionMessage"] = state[2],
                    ["ExceptionDetails"] = state[3]
                }
            });
    }

    public override JobList<SucceededJobDto> SucceededJobs(int from, int count)
    {
        // Pages by list position, inclusive: from = 0, count = 20 reads positions 0..19 of
        // "succeeded".
        var succeededJobIds = _databaseFactory()
            .ListRange("succeeded", from, from + count - 1, DefaultFlags)
            .ToStringArray();

        // TotalDuration adds PerformanceDuration (index 1) and Latency (index 2): "1200" and "300"
        // give 1500. It stays null if either is missing, and Result is taken from index 4.
        return GetJobsWithProperties(succeededJobIds, null, SucceededStateProperties, (job, data, ex, _, state) => new SucceededJobDto
        {
            Job = job,
            Result = state[4],
            SucceededAt = JobHelper.DeserializeNullableDateTime(state[0]),
            TotalDuration = state[1] != null && state[2] != null
                ? long.Parse(state[1], CultureInfo.InvariantCulture) +
                  long.Parse(state[2], CultureInfo.InvariantCulture)
                : (long?)null,
            InSucceededState = SucceededState.StateName.Equals(state[3], StringComparison.OrdinalIgnoreCase),
            InvocationData = data,
            LoadException = ex,
            StateData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["SucceededAt"] = state[0],
                ["PerformanceDuration"] = state[1],
                ["Latency"] = state[2],
                ["Result"] = state[4]
            }
        });
    }

    public override JobList<DeletedJobDto> DeletedJobs(int from, int count)
    {
        var deletedJobIds = _databaseFactory()
            .ListRange("deleted", from, from + count - 1, DefaultFlags)
            .ToStringArray();

        // The state array follows DeletedStateProperties: 0 DeletedAt, 1 State, 2 Exception.
        return GetJobsWithProperties(deletedJobIds, null, DeletedStateProperties, (job, data, ex, _, state) => new DeletedJobDto
        {
            Job = job,
            DeletedAt = JobHelper.DeserializeNullableDateTime(state[0]),
            InDeletedState = DeletedState.StateName.Equals(state[1], StringComparison.OrdinalIgnoreCase),
            InvocationData = data,
            LoadException = ex,
            StateData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["DeletedAt"] = state[0],
                ["Exception"] = state[2]
            }
        });
    }

    /// <summary>
    /// Works in two pipelined rounds: first each job hash and its state hash, then the State field
    /// of every distinct parent named by those states.
    /// </summary>
    public override JobList<AwaitingJobDto> AwaitingJobs(int from, int count)
    {
        var awaitingJobIds = _databaseFactory()
            .SortedSetRangeByRank("awaiting", from, from + count - 1, flags: DefaultFlags)
            .ToStringArray();

        // Getting job stuff
        var jobs = new Dictionary<string, string[]>();
        // State arrays follow AwaitingStateProperties: 0 ParentId, 1 Options, 2 CreatedAt, 3
        // State.
        var states = new Dictionary<string, string[]>();

        var pipeline = _databaseFactory().CreatePipeline();

        foreach (var job in awaitingJobIds)
        {
            pipeline.Add(
                x => x.HashGetAsync("job:" + job, ["Type", "Method", "ParameterTypes", "Arguments", "HX-Queue"], DefaultFlags),
                x => jobs.Add(job, x.Result.ToStringArray()));
            pipeline.Add(
                x => x.HashGetAsync("job:" + job + ":state", AwaitingStateProperties, DefaultFlags),
                x => states.Add(job, x.Result.ToStringArray()));
        }

        pipeline.Execute();

        // Parent states
        var parentJobStates = new Dictionary<string, string>();

        var parentPipeline = _databaseFactory().CreatePipeline();

        // Distinct sends one read per parent even when several awaiting jobs share it; ids that
        // are missing or empty are skipped.
        foreach (var parentId in states.Values
            .Select(x => x[0])
            .Distinct())
        {
            if (string.IsNullOrEmpty(parentId))
            {
                continue;
            }

            // Reads State from the parent's main job hash, not from its ":state" hash, and passes
            // no flags, so this read uses the client's default routing instead of PreferReplica.
            parentPipeline.Add(x => x.HashGetAsync("job:" + parentId, "State"), x => parentJobStates[parentId] = x.Result);
        }

        parentPipeline.Execute();

        // Then return the collection
        return new JobList<AwaitingJobDto>(awaitingJobIds.Select(jobId =>
        {
            // jobProperties ends up as the state array, or null, after the InAwaitingState lookup;
            // ParentStateName and StateData both rely on that. AwaitingAt is the state's CreatedAt
            // at index 2.
            var dto = new AwaitingJobDto()
            {
                Job = jobs.TryGetValue(jobId, out var jobProperties)
                    ? TryToGetJob(jobProperties[0], jobProperties[1], jobProperties[2], jobProperties[3], jobProperties[4], out var data, out var ex)
                    : TryToGetJob(null, null, null, null, null, out data, out ex),
                InvocationData = data,
                LoadException = ex,
                AwaitingAt = states.TryGetValue(jobId, out jobProperties) ? JobHelper.DeserializeNullableDateTime(jobProperties[2]) : null,
                InAwaitingState = states.TryGetValue(jobId, out jobProperties) && AwaitingState.StateName.Equals(jobProperties[3], StringComparison.OrdinalIgnoreCase),
                ParentStateName = jobProperties != null && parentJobStates.TryGetValue(jobProperties[0], out var s) ? s : null,
                StateData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["ParentId"] = jobProperties?[0], ["Options"] = jobProperties?[1] }
            };
            return new KeyValuePair<string, AwaitingJobDto>(jobId, dto);
        }).ToList());
    }

    /// <summary>
    /// Each queue gets its own pipeline of three reads, so the number of round trips grows with the
    /// number of queues.
    /// </summary>
    public override IList<QueueWithTopEnqueuedJobsDto> Queues()
    {
        var queueNames = _databaseFactory()
            .SetMembers("queues", DefaultFlags)
            .ToStringArray();

        // Ordinal sort gives a stable, culture-independent order; an empty "queues" set yields an
        // empty list.
        Array.Sort(queueNames, StringComparer.Ordinal);

        var result = new List<QueueWithTopEnqueuedJobsDto>(queueNames.Length);

        foreach (var queue in queueNames)
        {
            var firstJobIds = Array.Empty<string>();
            var length = 0L;
            var fetched = 0L;

            var pipeline = _databaseFactory().CreatePipeline();

            // Indices -5..-1 take the last five elements, or fewer if the list is shorter.
            pipeline.Add(
                x => x.ListRangeAsync("queue:" + queue, -5, -1, DefaultFlags),
                x => firstJobIds = x.Result.ToStringArray());
            pipeline.Add(
                x => x.ListLengthAsync("queue:" + queue, DefaultFlags),
                x => length = x.Result);
            pipeline.Add(
                x => x.ListLengthAsync("queue:" + queue + ":dequeued", DefaultFlags),
                x => fetched = x.Result);

            pipeline.Execute();

            var jobIdsList = new List<string>(firstJobIds.Length);

            // Reversed so the last list element comes first: a list ending c, d, e, f, g gives g,
            // f, e, d, c.
            for (var i = firstJobIds.Length - 1; i >= 0; --i)
            {
                jobIdsList.Add(firstJobIds[i]);
            }

            var firstJobs = GetEnqueuedJobsWithProperties(jobIdsList);

            result.Add(new QueueWithTopEnqueuedJobsDto
            {
                Name = queue,
                FirstJobs = firstJobs,
                Length = length,
                Fetched = fetched
            });
        }

        return result;
    }

    public override JobList<EnqueuedJobDto> EnqueuedJobs([NotNull] string queue, int from, int count)
    {
        if (string.IsNullOrWhiteSpace(queue))
        {
            throw new ArgumentNullException(nameof(queue), "Value cannot be null or whitespace.");
        }

        // Negative indices count from the tail, so pages start at the list's end: from = 0, count
        // = 5 reads -5..-1, and from = 5 reads -10..-6. The loop below reverses each page so that
        // position from comes first, as in Queues.
        var jobIds = _databaseFactory().ListRange("queue:" + queue, -(from + count), -(from + 1), DefaultFlags).ToStringArray();
        var jobIdsList = new List<string>(jobIds.Length);

        for (var i = jobIds.Length - 1; i >= 0; --i)
        {
            jobIdsList.Add(jobIds[i]);
        }

        return GetEnqueuedJobsWithProperties(jobIdsList);
    }

    public override JobList<FetchedJobDto> FetchedJobs([NotNull] string queue, int from, int count)
    {
        if (string.IsNullOrWhiteSpace(queue))
        {
            throw new ArgumentNullException(nameof(queue), "Value cannot be null or whitespace.");
        }

        // Fetched jobs are paged from the head of the dequeued list, unlike EnqueuedJobs, which
        // pages from the tail.
        var jobIds = _databaseFactory().ListRange("queue:" + queue + ":dequeued", from, from + count - 1, DefaultFlags).ToStringArray();

        // Only job-hash fields are read here; jobData is 0 State and 1 Fetched, and the invocation
        // fields follow at 2..6. With no state properties, the state argument is null.
        return GetJobsWithProperties(jobIds,
            FetchedJobProperties,
            null,
            (job, data, ex, jobData, _) => new FetchedJobDto
            {
                Job = job,
                InvocationData = data,
                LoadException = ex,
                State = jobData[0],
                FetchedAt = JobHelper.DeserializeNullableDateTime(jobData[1])
            });
    }

    /// <summary>
    /// These six members differ only in the stats key segment and in the window: the last 24 hours
    /// or the last 7 days.
    /// </summary>
    public override IDictionary<DateTime, long> HourlySucceededJobs() => GetHourlyTimelineStats("succeeded");

    public override IDictionary<DateTime, long> HourlyFailedJobs() => GetHourlyTimelineStats("failed");

    public override IDictionary<DateTime, long> HourlyDeletedJobs() => GetHourlyTimelineStats("deleted");

    public override IDictionary<DateTime, long> SucceededByDatesCount() => GetTimelineStats("succeeded");

    public override IDictionary<DateTime, long> FailedByDatesCount() => GetTimelineStats("failed");

    public override IDictionary<DateTime, long> DeletedByDatesCount() => GetTimelineStats("deleted");

    /// <summary>
    /// Returns null for a job with no hash, although the TTL and history reads below still run
    /// first. The three reads are separate round trips, not pipelined.
    /// </summary>
    public override JobDetailsDto JobDetails([NotNull] string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new ArgumentNullException(nameof(jobId), "Value cannot be null or whitespace.");
        }

        var job = _databaseFactory().HashGetAll("job:" + jobId, DefaultFlags).ToStringDictionary();
        // A null TTL, meaning no expiry or no key, leaves ExpireAt null. Otherwise ExpireAt is now
        // plus the remaining TTL, so it is only as accurate as the time between the two calls.
        var expire = _databaseFactory().KeyTimeToLive("job:" + jobId, DefaultFlags);
        // Range 0..-1 reads the whole history list; its order carries over unchanged into History.
        var history = _databaseFactory().ListRange("job:" + jobId + ":history", 0, -1, DefaultFlags).ToStringArray();

        if (job.Count == 0)
        {
            return null;
        }

        // These fields are left out of Properties; most of them feed Job or CreatedAt instead.
        var hiddenProperties = new[]
        {
            "Type",
            "Method",
            "ParameterTypes",
            "Arguments",
            "State",
            "CreatedAt",
            "HX-Queue"
        };

        // Each history entry is a serialized string dictionary, rewrapped with a case-insensitive
        // comparer so that "State", "Reason" and "CreatedAt" match whatever casing was stored.
        var deserializedHistory = history
            .Select(x => SerializationHelper.Deserialize<Dictionary<string, string>>(x))
            .Select(x => new Dictionary<string, string>(x, StringComparer.OrdinalIgnoreCase))
            .ToList();

        var stateHistory = new List<StateHistoryDto>(deserializedHistory.Count);

        foreach (var entry in deserializedHistory)
        {
            var dto = new StateHistoryDto
            {
                StateName = entry.TryGetValue("State", out var stateName) ? stateName : null,
                Reason = entry.TryGetValue("Reason", out var reason) ? reason : null,
                CreatedAt = entry.TryGetValue("CreatedAt", out var createdAt)
                    ? JobHelper.DeserializeDateTime(createdAt)
                    : DateTime.MinValue
            };

            // Whatever is left after removing the three promoted fields becomes the entry's Data,
            // keeping the case-insensitive comparer.
            var stateData = new Dictionary<string, string>(entry, StringComparer.OrdinalIgnoreCase);
            stateData.Remove("State");
            stateData.Remove("Reason");
            stateData.Remove("CreatedAt");

            dto.Data = stateData;

            stateHistory.Add(dto);
        }

        if (!job.ContainsKey("Method"))
        {
            job.Add("Method", null);
        }

        if (!job.ContainsKey("ParameterTypes"))
        {
            job.Add("ParameterTypes", null);
        }

        var deserializedJob = TryToGetJob(
            job.TryGetValue("Type", out var type) ? type : null,
            job.TryGetValue("Method", out var method) ? method : null,
            job.TryGetValue("ParameterTypes", out var parameterTypes) ? parameterTypes : null,
            job.TryGetValue("Arguments", out var arguments) ? arguments : null,
            job.TryGetValue("HX-Queue", out var queue) ? queue : null,
            out var invocationData, out var loadException);

        // Properties holds only the non-hidden fields, such as custom job parameters.
        var properties = job
            .Where(x => !hiddenProperties.Contains(x.Key))
            .ToDictionary(x => x.Key, x => x.Value);

        // When the job cannot be rebuilt, the raw stored fields are exposed under DBG_ keys, with
        // "N/A" for any that are missing, so the dashboard can show why.
        if (deserializedJob == null)
        {
            // Add some debugging information
            properties.Add("DBG_Type", type ?? "N/A");
            properties.Add("DBG_Method", method ?? "N/A");
            properties.Add("DBG_ParameterTypes", parameterTypes ?? "N/A");
            properties.Add("DBG_Arguments", arguments ?? "N/A");
            properties.Add("DBG_Queue", queue ?? "N/A");
            if (loadException != null)
            {
                // The inner exception's message is preferred when there is one, since it usually
                // names the underlying load failure.
                properties.Add("DBG_Exception", (loadException.InnerException ?? loadException).Message);
            }
        }

        return new JobDetailsDto
        {
            Job = deserializedJob,
            InvocationData = invocationData,
            LoadException = loadException,
            CreatedAt = job.TryGetValue("CreatedAt", out var jobCreatedAt) ? JobHelper.DeserializeDateTime(jobCreatedAt) : (DateTime?)null,
            Properties = properties,
            History = stateHistory,
            ExpireAt = expire != null ? DateTime.UtcNow.Add(expire.Value) : (DateTime?)null
        };
    }

    /// <summary>
    /// The queue set is read on its own first, because its members decide how many length reads go
    /// into the pipeline; everything else is fetched in one pipelined batch.
    /// </summary>
    public override StatisticsDto GetStatistics()
    {
        var stats = new StatisticsDto();
        var queues = _databaseFactory()
            .SetMembers("queues", DefaultFlags)
            .ToStringArray();

        stats.Queues = queues.Length;

        var pipeline = _databaseFactory().CreatePipeline();

        pipeline.Add(x => x.SetLengthAsync("servers", DefaultFlags), x => stats.Servers = x.Result);
        pipeline.Add(x => x.SortedSetLengthAsync("schedule", flags: DefaultFlags), x => stats.Scheduled = x.Result);
        pipeline.Add(x => x.SortedSetLengthAsync("processing", flags: DefaultFlags), x => stats.Processing = x.Result);
        // Succeeded and Deleted come from string counters, not from list lengths. A missing key
        // yields a null string, which is parsed as "0".
        pipeline.Add(x => x.StringGetAsync("stats:succeeded", DefaultFlags), x => stats.Succeeded = long.Parse((string)x.Result ?? "0", CultureInfo.InvariantCulture));
        pipeline.Add(x => x.SortedSetLengthAsync("failed", flags: DefaultFlags), x => stats.Failed = x.Result);
        pipeline.Add(x => x.StringGetAsync("stats:deleted", DefaultFlags), x => stats.Deleted = long.Parse((string)x.Result ?? "0", CultureInfo.InvariantCulture));
        pipeline.Add(x => x.SortedSetLengthAsync("recurring-jobs", flags: DefaultFlags), x => stats.Recurring = x.Result);
        pipeline.Add(x => x.SortedSetLengthAsync("retries", flags: DefaultFlags), x => stats.Retries = x.Result);
        pipeline.Add(x => x.SortedSetLengthAsync("awaiting", flags: DefaultFlags), x => stats.Awaiting = x.Result);

        foreach (var queue in queues)
        {
            // Enqueued is the sum of every queue's length: queues holding 4, 0 and 7 jobs give 11.
            pipeline.Add(x => x.ListLengthAsync("queue:" + queue, DefaultFlags), x => stats.Enqueued += x.Result);
        }

        pipeline.Execute();

        return stats;
    }

    /// <summary>
    /// Builds 24 entries starting at the current UTC time and stepping back one hour each time,
    /// newest first. Each entry reads the key "stats:&lt;type&gt;:&lt;yyyy-MM-dd-HH&gt;" in one
    /// multi-key GET.
    /// </summary>
    private Dictionary<DateTime, long> GetHourlyTimelineStats(string type)
    {
        var endDate = DateTime.UtcNow;
        var keys = new List<DateTime>();

        for (var i = 0; i < 24; i++)
        {
            keys.Add(endDate);
            endDate = endDate.AddHours(-1);
        }

        // Keys are formatted to the hour, but the dictionary keys below keep the minutes and
        // seconds of the moment the method ran.
        var keysArray = keys.Select(x => (RedisKey)$"stats:{type}:{x:yyyy-MM-dd-HH}").ToArray();
        var valuesMap = _databaseFactory().StringGet(keysArray, DefaultFlags).ToStringArray();
        var result = new Dictionary<DateTime, long>();

        for (var i = 0; i < keys.Count; i++)
        {
            // A missing or non-numeric counter counts as 0, so every one of the 24 hours always
            // has an entry.
            if (!long.TryParse(valuesMap[i], out var value))
            {
                value = 0;
            }

            result.Add(keys[i], value);
        }

        return result;
    }

    /// <summary>
    /// Covers 7 days, from today's UTC midnight back to six days earlier. Keys are
    /// "stats:&lt;type&gt;:&lt;yyyy-MM-dd&gt;", formatted with the invariant culture, and missing
    /// counters count as 0.
    /// </summary>
    private Dictionary<DateTime, long> GetTimelineStats(string type)
    {
        var endDate = DateTime.UtcNow.Date;
        var dates = new List<DateTime>();

        for (var i = 0; i < 7; i++)
        {
            dates.Add(endDate);
            endDate = endDate.AddDays(-1);
        }

        var stringDates = dates.Select(x => x.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).ToList();
        var keys = stringDates.Select(x => (RedisKey)$"stats:{type}:{x}").ToArray();
        var valuesMap = _databaseFactory().StringGet(keys, DefaultFlags).ToStringArray();
        var result = new Dictionary<DateTime, long>();

        for (var i = 0; i < stringDates.Count; i++)
        {
            if (!long.TryParse(valuesMap[i], out var value))
            {
                value = 0;
            }

            result.Add(dates[i], value);
        }

        return result;
    }

    /// <summary>
    /// jobData[0] is the State field of the job hash. The state array follows
    /// EnqueuedStateProperties: 0 EnqueuedAt, 1 State, 2 Queue, 3 CreatedAt. EnqueuedAt on the DTO
    /// takes the state's CreatedAt, and only while the job hash still says Enqueued; StateData
    /// keeps the raw EnqueuedAt field.
    /// </summary>
    private JobList<EnqueuedJobDto> GetEnqueuedJobsWithProperties(List<string> jobIds) =>
        GetJobsWithProperties(jobIds, EnqueuedJobProperties, EnqueuedStateProperties, (job, data, ex, jobData, state) =>
        {
            var dto = new EnqueuedJobDto()
            {
                Job = job,
                State = jobData[0],
                EnqueuedAt = EnqueuedState.StateName.Equals(jobData[0], StringComparison.OrdinalIgnoreCase)
                    ? JobHelper.DeserializeNullableDateTime(state[3])
                    : null,
                InEnqueuedState = EnqueuedState.StateName.Equals(jobData[0], StringComparison.OrdinalIgnoreCase),
                InvocationData = data,
                LoadException = ex,
                StateData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["EnqueuedAt"] = state[0],
                    ["Queue"] = state[2]
                }
            };
            return dto;
        });

    /// <summary>
    /// Shared loader. For each id it reads the requested job-hash fields followed by the five
    /// invocation fields, plus the requested state-hash fields, in one pipeline, then passes the
    /// job, invocation data, load exception, raw job fields and state fields to the selector.
    /// Output order and ids follow jobIds.
    /// </summary>
    private JobList<T> GetJobsWithProperties<T>(
        IList<string> jobIds,
        string[] properties,
        string[] stateProperties,
        Func<Job, InvocationData, JobLoadException, string[], string[], T> selector)
    {
        if (jobIds.Count == 0)
        {
            return new JobList<T>(new List<KeyValuePair<string, T>>());
        }

        // Getting job state
        var jobs = new Dictionary<string, string[]>(jobIds.Count);
        var states = new Dictionary<string, string[]>(jobIds.Count);

        // A null property list becomes an empty array, so the invocation fields then start at
        // index 0 of each job array.
        var castedProperties = properties?.Select(x => (RedisValue)x).ToArray() ?? EmptyRedisValueArray;
        var castedStateProperties = stateProperties?.Select(x => (RedisValue)x).ToArray() ?? EmptyRedisValueArray;

        var pipeline = _databaseFactory().CreatePipeline();

        foreach (var id in jobIds)
        {
            pipeline.Add(
                x => x.HashGetAsync("job:" + id, castedProperties
                    .Union(new RedisValue[]
                    {
                        "Type",
                        "Method",
                        "ParameterTypes",
                        "Arguments",
                        "HX-Queue"
                    })
                    .ToArray(), DefaultFlags),
                x =>
                {
                    // If an id appears twice in jobIds, the first result is kept, and both
                    // positions in the output share it.
                    if (!jobs.ContainsKey(id))
                    {
                        jobs.Add(id, x.Result.ToStringArray());
                    }
                });
            // The state hash is read only when state properties were asked for; otherwise states
            // stays empty and the selector receives null for state.
            if (castedStateProperties.Length > 0)
            {
                pipeline.Add(
                    x => x.HashGetAsync("job:" + id + ":state", castedStateProperties, DefaultFlags),
                    x =>
                    {
                        if (!states.ContainsKey(id))
                        {
                            states.Add(id, x.Result.ToStringArray());
                        }
                    });
            }
        }

        pipeline.Execute();

        // Now load them all
        return new JobList<T>(jobIds
            .Select(x => new
            {
                JobId = x,
                JobData = jobs[x],
                Job = TryToGetJob(jobs[x][castedProperties.Length], jobs[x][castedProperties.Length + 1], jobs[x][castedProperties.Length + 2], jobs[x][castedProperties.Length + 3], jobs[x][castedProperties.Length + 4], out var data, out var ex),
                Data = data,
                Exception = ex,
                State = states.TryGetValue(x, out var stateProperty) ? stateProperty : null
            })
            .ToList().Select(x => new KeyValuePair<string, T>(x.JobId, x.JobData.Any(y => y != null)
                ? selector(x.Job, x.Data, x.Exception, x.JobData, x.State)
                : default)));
    }

    /// <summary>
    /// Only JobLoadException is caught and reported through the out parameters, with data set to
    /// null; any other exception from building or deserializing the invocation data reaches the
    /// caller.
    /// </summary>
    private static Job TryToGetJob(
        string type,
        string method,
        string parameterTypes,
        string arguments,
        string queue,
        out InvocationData data,
        out JobLoadException exception)
    {
        try
        {
            exception = null;
            data = new InvocationData(type, method, parameterTypes, arguments, queue);
            return data.DeserializeJob();
        }
        catch (JobLoadException ex)
        {
            exception = ex;
            data = null;
            return null;
        }
    }

    /// <summary>
    /// The order in each of these arrays is relied on by the selectors, which read values by index;
    /// reordering or inserting a name means changing the matching indices as well.
    /// </summary>
    private static readonly string[] FetchedJobProperties =
    [
        "State",
        "Fetched"
    ];

    private static readonly string[] EnqueuedJobProperties =
    [
        "State"
    ];

    private static readonly string[] EnqueuedStateProperties =
    [
        "EnqueuedAt",
        "State",
        "Queue",
        "CreatedAt"
    ];

    private static readonly string[] ProcessingStateProperties =
    [
        "StartedAt",
        "ServerName",
        "ServerId",
        "State",
        "WorkerId"
    ];

    private static readonly string[] FailedStateProperties =
    [
        "FailedAt",
        "ExceptionType",
        "ExceptionMessage",
        "ExceptionDetails",
        "State",
        "Reason"
    ];

    private static readonly string[] SucceededStateProperties =
    [
        "SucceededAt",
        "PerformanceDuration",
        "Latency",
        "State",
        "Result"
    ];

    private static readonly string[] DeletedStateProperties =
    [
        "DeletedAt",
        "State",
        "Exception"
    ];

    /// <summary>
    /// Declared as RedisValue so that it can be passed to HashGetAsync directly, without the
    /// conversion the string arrays go through.
    /// </summary>
    private static readonly RedisValue[] AwaitingStateProperties =
    [
        "ParentId",
        "Options",
        "CreatedAt",
        "State"
    ];

    private static readonly RedisValue[] EmptyRedisValueArray = Array.Empty<RedisValue>();

    /// <summary>
    /// PreferReplica sends reads to a replica when one is available and otherwise to the primary,
    /// so dashboard figures can lag behind the latest writes.
    /// </summary>
    private static readonly CommandFlags DefaultFlags = CommandFlags.PreferReplica;
}
