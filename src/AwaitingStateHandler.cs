/*
 * Keeps the "awaiting" set in step with job state changes. Applying the state adds the job id with
 * a score taken from the current UTC time, and unapplying it removes that id.
 */
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;
using System;

namespace Hangfire.Pro.Redis
{
    internal sealed class AwaitingStateHandler : IStateHandler
    {
        private readonly bool _ticksBased;

        public AwaitingStateHandler(bool ticksBased = false)
        {
            _ticksBased = ticksBased;
        }

        public void Apply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            // The score is either raw DateTime ticks or a JobHelper timestamp, chosen by the
            // constructor flag, so anything reading this set must expect the same unit.
            transaction.AddToSet("awaiting", context.JobId, _ticksBased ? DateTime.UtcNow.Ticks : JobHelper.ToTimestamp(DateTime.UtcNow));
        }

        public void Unapply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            transaction.RemoveFromSet("awaiting", context.JobId);
        }

        public string StateName => AwaitingState.StateName;
    }
}
