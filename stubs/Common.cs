// Stand-in for the job host: its job description and the serialization helpers that src/ calls.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Hangfire.Storage;

namespace Hangfire.Common
{
    /// <summary>
    /// A background job: a method of a type, the arguments to call it with and its queue.
    /// </summary>
    public class Job(Type type, MethodInfo method, object[] args, string queue = null)
    {
        /// <summary>
        /// Nothing is checked here; Hangfire's Job throws on a null method or on an argument count
        /// that does not match the parameters.
        /// </summary>
        public Type Type { get; } = type;
        public MethodInfo Method { get; } = method;
        public object[] Args { get; } = args;
        public string Queue { get; } = queue;
    }

    /// <summary>
    /// A job as strings: type and parameter types by name, the arguments as JSON.
    /// </summary>
    public class InvocationData(string type, string method, string parameterTypes, string arguments, string queue)
    {
        public string Type { get; } = type;
        public string Method { get; } = method;
        public string ParameterTypes { get; } = parameterTypes;
        public string Arguments { get; } = arguments;
        public string Queue { get; } = queue;

        public static InvocationData SerializeJob(Job job)
        {
            var parameters = job.Method.GetParameters();
            return new InvocationData(
                TypeName(job.Type),
                job.Method.Name,
                JsonSerializer.Serialize(parameters.Select(x => TypeName(x.ParameterType))),
                JsonSerializer.Serialize(parameters.Select((x, i) => JsonSerializer.Serialize(job.Args[i], x.ParameterType))),
                job.Queue);
        }

        public Job DeserializeJob()
        {
            try
            {
                var type = System.Type.GetType(Type, throwOnError: true);
                var parameterTypes = JsonSerializer.Deserialize<string[]>(ParameterTypes).Select(x => System.Type.GetType(x, throwOnError: true)).ToArray();
                var method = type.GetMethod(Method, parameterTypes)
                    ?? throw new InvalidOperationException($"The type '{type}' has no method '{Method}' with these parameters.");
                var arguments = JsonSerializer.Deserialize<string[]>(Arguments);
                return new Job(type, method, parameterTypes.Select((x, i) => JsonSerializer.Deserialize(arguments[i], x)).ToArray(), Queue);
            }
            catch (Exception ex)
            {
                throw new JobLoadException("Could not load the job. See inner exception for the details.", ex);
            }
        }

        private static string TypeName(Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";
    }

    public static class JobHelper
    {
        public static long ToTimestamp(DateTime value) => (long)(value - DateTime.UnixEpoch).TotalSeconds;

        public static DateTime FromTimestamp(long value) => DateTime.UnixEpoch.AddSeconds(value);

        public static string SerializeDateTime(DateTime value) => value.ToString("O", CultureInfo.InvariantCulture);

        /// <summary>
        /// A string of digits throws here, whereas Hangfire's JobHelper reads it as a Unix
        /// timestamp in seconds.
        /// </summary>
        public static DateTime DeserializeDateTime(string value) =>
            DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

        public static DateTime? DeserializeNullableDateTime(string value) =>
            string.IsNullOrEmpty(value) ? null : DeserializeDateTime(value);
    }

    public enum SerializationOption
    {
        TypedInternal
    }

    public static class SerializationHelper
    {
        /// <summary>
        /// The option is ignored here; in Hangfire, TypedInternal writes type names into the JSON.
        /// </summary>
        public static string Serialize(object value, SerializationOption option) =>
            JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object));

        public static T Deserialize<T>(string value) => value == null ? default : JsonSerializer.Deserialize<T>(value);
    }
}
