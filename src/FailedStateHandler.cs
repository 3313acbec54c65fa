/*
 * Keeps the "failed" set in step with job state changes. Applying the state adds the job id with a
 * current-time score, and unapplying it removes the id.
 */
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;
using System;

namespace Hangfire.Pro.Redis
{
    internal sealed class FailedStateHandler : IStateHandler
    {
        private readonly bool _ticksBased;

        public FailedStateHandler(bool ticksBased = false)
        {
            _ticksBased = ticksBased;
        }

        public void Apply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            // The score unit, ticks or a JobHelper timestamp, depends on the constructor flag and
            // must match what readers of the set expect.
            transaction.AddToSet("failed", context.JobId, _ticksBased ? DateTime.UtcNow.Ticks : JobHelper.ToTimestamp(DateTime.UtcNow));
        }

        public void Unapply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            transaction.RemoveFromSet("failed", context.JobId);
        }

        public string StateName => FailedState.StateName;
    }
}
