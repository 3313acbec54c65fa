/*
 * Mirrors the Succeeded state into the succeeded list: Apply pushes the job id and then trims,
 * Unapply removes it, both on the caller's transaction so they commit with the state change.
 */
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.Pro.Redis
{
    /// <summary>
    /// Keeps a bounded "succeeded" list with the newest job ids at the head.
    /// </summary>
    internal sealed class SucceededStateHandler : IStateHandler
    {
        private readonly int _maxListLength;

        public SucceededStateHandler(int maxListLength)
        {
            _maxListLength = maxListLength;
        }

        public void Apply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            transaction.InsertToList("succeeded", context.JobId);
            // Keeps indices 0 to max-1, so a limit of 500 keeps 500 ids.
            transaction.TrimList("succeeded", 0, _maxListLength - 1);
        }

        public void Unapply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            transaction.RemoveFromList("succeeded", context.JobId);
        }

        public string StateName => SucceededState.StateName;
    }
}
