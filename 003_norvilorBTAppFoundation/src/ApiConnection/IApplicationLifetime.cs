/*
 * Reports whether the app is suspended, raises an event when that changes, and offers a Stopping
 * CancellationToken that callers can pass to cancellable work.
 */
using System;
using System.Threading;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public interface IApplicationLifetime
    {
        bool IsSuspended { get; }

        event EventHandler IsSuspendedChanged;

        CancellationToken Stopping { get; }
    }
}
