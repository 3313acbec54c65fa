/*
 * Decides whether a catch filter may swallow an exception.
 */
using System;
using System.Reflection;
using System.Security;
using System.Threading;

namespace Hangfire.Pro.Redis
{
    internal static class ExceptionHelper
    {
        private static readonly Type OutOfMemoryType = typeof(OutOfMemoryException);
        private static readonly Type NullReferenceType = typeof(NullReferenceException);
        private static readonly Type SecurityExceptionType = typeof(SecurityException);
        private static readonly Type StackOverflowType = typeof(StackOverflowException);
        private static readonly Type ThreadAbortType = typeof(ThreadAbortException);
        private static readonly Type AccessViolationType = typeof(AccessViolationException);

        internal static bool IsCatchableType(Exception exception)
        {
            var type = exception.GetType();

            // Stack overflow, thread abort, access violation, out of memory and null reference are
            // matched by exact type, so subclasses of those types still count as catchable.
            // SecurityException is matched through IsAssignableFrom, so its subclasses are
            // rejected too.
            return type != StackOverflowType &&
                   type != ThreadAbortType &&
                   type != AccessViolationType &&
                   type != OutOfMemoryType &&
                   type != NullReferenceType &&
                   !SecurityExceptionType.GetTypeInfo().IsAssignableFrom(type);
        }
    }
}
