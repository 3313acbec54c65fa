/*
 * Turns a cancellation token into a waitable event, so a background loop can sleep for a timeout
 * yet wake as soon as cancellation is requested. Wait creates a CancellationEvent, blocks on its
 * handle and disposes it, which unregisters the callback before the event is closed.
 */
using System;
using System.Threading;

namespace Hangfire.Pro.Redis
{
    internal static class CancellationTokenExtentions
    {
        public static CancellationEvent GetCancellationEvent(this CancellationToken cancellationToken)
        {
            return new CancellationEvent(cancellationToken);
        }

        public static bool Wait(this CancellationToken cancellationToken, TimeSpan timeout)
        {
            using (var cancellationEvent = cancellationToken.GetCancellationEvent())
            {
                // Returns true when cancellation signaled the event within the timeout, and false
                // when the whole timeout elapsed.
                return cancellationEvent.WaitHandle.WaitOne(timeout);
            }
        }

        public sealed class CancellationEvent : IDisposable
        {
            private readonly ManualResetEvent _mre;
            private CancellationTokenRegistration _registration;

            public CancellationEvent(CancellationToken cancellationToken)
            {
                _mre = new ManualResetEvent(false);
                // If the token is already cancelled, Register runs SetEvent right away, so the
                // event starts signaled and Wait returns at once.
                _registration = cancellationToken.Register(SetEvent, _mre);
            }

            public EventWaitHandle WaitHandle => _mre;

            public void Dispose()
            {
                // The registration is removed before the event is disposed, so no new callback can
                // target a closed event.
                _registration.Dispose();
                _mre.Dispose();
            }

            private static void SetEvent(object state)
            {
                // A cancellation racing with Dispose can reach a closed event, and swallowing
                // ObjectDisposedException keeps that late callback from throwing.
                try
                {
                    ((ManualResetEvent)state).Set();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
