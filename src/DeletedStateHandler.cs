/*
 * Keeps a capped "deleted" list of job ids. Applying the state inserts the id and trims the list,
 * and unapplying it removes the id.
 */
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.Pro.Redis
{
    internal sealed class DeletedStateHandler : IStateHandler
    {
        private readonly int _maxListLength;

        public DeletedStateHandler(int maxListLength)
        {
            _maxListLength = maxListLength;
        }

        public void Apply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            transaction.InsertToList("deleted", context.JobId);
            // Keeps only indices 0 through max-1, so a max of 5000 keeps 5000 ids.
            transaction.TrimList("deleted", 0, _maxListLength - 1);
        }

        public void Unapply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            transaction.RemoveFromList("deleted", context.JobId);
        }

        public string StateName => DeletedState.StateName;
    }
}
