// Stand-in for the job host: the host types that the storage plugs into, written from the calls
// that src/ makes. The host itself is its maker's and is not part of this project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Hangfire.Dashboard;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire
{
    public abstract class JobStorage
    {
        public virtual bool LinearizableReads => false;

        public abstract IMonitoringApi GetMonitoringApi();

        public abstract IStorageConnection GetConnection();

        public virtual IEnumerable<IStateHandler> GetStateHandlers() => Enumerable.Empty<IStateHandler>();

        public virtual IEnumerable<IServerComponent> GetComponents() => Enumerable.Empty<IServerComponent>();

        public virtual bool HasFeature(string featureId) => false;
    }

    public interface IGlobalConfiguration
    {
        JobStorage Storage { get; }
        IList<DashboardMetric> Metrics { get; }
        IGlobalConfiguration<T> UseStorage<T>(T storage) where T : JobStorage;
        IGlobalConfiguration UseDashboardMetric(DashboardMetric metric);
    }

    public interface IGlobalConfiguration<out T> : IGlobalConfiguration
    {
        T Entry { get; }
    }

    /// <summary>
    /// Holds what was registered: the storage and the dashboard metrics.
    /// </summary>
    public class GlobalConfiguration : IGlobalConfiguration
    {
        /// <summary>
        /// The storage and metrics stay on this instance; Hangfire keeps them in static places,
        /// JobStorage.Current and the dashboard's metric registry, set through extension methods.
        /// </summary>
        public JobStorage Storage { get; private set; }
        public IList<DashboardMetric> Metrics { get; } = new List<DashboardMetric>();

        public IGlobalConfiguration<T> UseStorage<T>(T storage) where T : JobStorage
        {
            Storage = storage;
            return new Registered<T>(this, storage);
        }

        public IGlobalConfiguration UseDashboardMetric(DashboardMetric metric)
        {
            Metrics.Add(metric);
            return this;
        }

        private sealed class Registered<T>(IGlobalConfiguration configuration, T entry) : IGlobalConfiguration<T>
        {
            public T Entry => entry;
            public JobStorage Storage => configuration.Storage;
            public IList<DashboardMetric> Metrics => configuration.Metrics;
            public IGlobalConfiguration<TOther> UseStorage<TOther>(TOther storage) where TOther : JobStorage => configuration.UseStorage(storage);
            public IGlobalConfiguration UseDashboardMetric(DashboardMetric metric) => configuration.UseDashboardMetric(metric);
        }
    }
}

namespace Hangfire.Annotations
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}

namespace Hangfire.Server
{
    public interface IServerComponent
    {
        void Execute(CancellationToken cancellationToken);
    }

    public class ServerContext
    {
        public int WorkerCount { get; set; }
        public string[] Queues { get; set; }
    }
}

namespace Hangfire.Dashboard
{
    /// <summary>
    /// A dashboard page as the metric functions see it.
    /// </summary>
    public class DashboardPage(JobStorage storage)
    {
        /// <summary>
        /// Hangfire's metric functions receive a RazorPage, which offers much more than Storage.
        /// </summary>
        public JobStorage Storage { get; } = storage;
    }

    public class DashboardMetric(string name, string title, Func<DashboardPage, Metric> func)
    {
        public string Name { get; } = name;
        public string Title { get; } = title;
        public Func<DashboardPage, Metric> Func { get; } = func;
    }

    public class Metric(string value)
    {
        public string Value { get; } = value;
    }
}

namespace Hangfire.Logging
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    /// <summary>
    /// Hangfire's ILog has one Log method that takes a Func&lt;string&gt; and returns bool, and
    /// tests a level by passing a null message; it has no separate IsEnabled.
    /// </summary>
    public interface ILog
    {
        bool IsEnabled(LogLevel level);
        void Log(LogLevel level, string message, Exception exception = null);
    }

    /// <summary>
    /// A plain logger: Info and above go to the standard error stream.
    /// </summary>
    public static class LogProvider
    {
        public static ILog GetLogger(Type type) => GetLogger(type.FullName);

        public static ILog GetLogger(string name) => new ConsoleLog(name);

        public static ILog For<T>() => GetLogger(typeof(T));

        private sealed class ConsoleLog(string name) : ILog
        {
            /// <summary>
            /// The threshold is fixed at Info here; Hangfire hands messages to whichever logging
            /// library is configured.
            /// </summary>
            public bool IsEnabled(LogLevel level) => level >= LogLevel.Info;

            public void Log(LogLevel level, string message, Exception exception = null)
            {
                if (IsEnabled(level)) Console.Error.WriteLine($"{DateTime.UtcNow:O} {level} {name}: {message}{(exception == null ? null : Environment.NewLine + exception)}");
            }
        }
    }

    public static class LogExtensions
    {
        public static bool IsTraceEnabled(this ILog log) => log.IsEnabled(LogLevel.Trace);
        public static bool IsDebugEnabled(this ILog log) => log.IsEnabled(LogLevel.Debug);
        public static bool IsWarnEnabled(this ILog log) => log.IsEnabled(LogLevel.Warn);
        public static void Trace(this ILog log, string message) => log.Log(LogLevel.Trace, message);
        public static void Debug(this ILog log, string message) => log.Log(LogLevel.Debug, message);
        public static void Info(this ILog log, string message) => log.Log(LogLevel.Info, message);
        public static void Warn(this ILog log, string message) => log.Log(LogLevel.Warn, message);
        public static void Error(this ILog log, string message) => log.Log(LogLevel.Error, message);
        public static void DebugException(this ILog log, string message, Exception exception) => log.Log(LogLevel.Debug, message, exception);
        public static void WarnException(this ILog log, string message, Exception exception) => log.Log(LogLevel.Warn, message, exception);
        public static void ErrorException(this ILog log, string message, Exception exception) => log.Log(LogLevel.Error, message, exception);
        public static void FatalException(this ILog log, string message, Exception exception) => log.Log(LogLevel.Fatal, message, exception);
    }
}
