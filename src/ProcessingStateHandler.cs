/*
 * Keeps the "processing" set in step with job state changes. Applying the state adds the job id
 * with a current-time score, and unapplying it removes the id.
 */
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;
using System;

namespace Hangfire.Pro.Redis
{
    internal sealed class ProcessingStateHandler : IStateHandler
    {
        private readonly bool _ticksBased;

        public ProcessingStateHandler(bool ticksBased = false)
        {
            _ticksBased = ticksBased;
        }

        public void Apply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            // The score is raw ticks or a JobHelper timestamp, as chosen by the constructor flag,
            // and readers of the set must use the same unit.
            transaction.AddToSet("processing", context.JobId, _ticksBased ? DateTime.UtcNow.Ticks : JobHelper.ToTimestamp(DateTime.UtcNow));
        }

        public void Unapply(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            transaction.RemoveFromSet("processing", context.JobId);
        }

        public string StateName => ProcessingState.StateName;
    }
}
