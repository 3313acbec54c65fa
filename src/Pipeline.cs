/*
 * Batches asynchronous Redis commands. Each Add issues its command at once against the database
 * and stores a callback keyed by the returned task. Execute waits for every task and then runs the
 * callbacks in the order the commands were added.
 */
using Hangfire.Annotations;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Hangfire.Pro.Redis
{
    internal sealed class Pipeline
    {
        private readonly IDatabaseAsync _database;
        private readonly List<Task> _tasks;
        private readonly Dictionary<Task, Action> _callbacks;

        public Pipeline([NotNull] IDatabaseAsync database)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));

            _tasks = new List<Task>();
            _callbacks = new Dictionary<Task, Action>();
        }

        public void Add(
            Func<IDatabaseAsync, Task> action,
            Action callback)
        {
            // The command is sent here rather than in Execute, so only the waiting and the
            // callbacks are deferred.
            var task = action.Invoke(_database);
            _tasks.Add(task);

            _callbacks.Add(task, callback);
        }

        public void Add<T>(
            Func<IDatabaseAsync, Task<T>> action,
            Action<Task<T>> callback)
        {
            var task = action.Invoke(_database);
            _tasks.Add(task);

            // The typed callback closes over its own task, so it receives the completed result
            // when Execute runs it.
            _callbacks.Add(task, () => callback(task));
        }

        public void Execute()
        {
            // Callbacks run only after every command has finished, so a callback can read any
            // result.
            _database.WaitAll(_tasks.ToArray());

            foreach (var task in _tasks)
            {
                _callbacks[task]();
            }
        }
    }
}
