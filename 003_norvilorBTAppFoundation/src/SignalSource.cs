using System;

namespace norvilor.BTApp.Foundation
{
    /// <summary>
    /// Signal source of <see cref="MultiSignalTask"/>.
    /// </summary>
    public class SignalSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignalSource"/> class with a callback being executed
        /// after the event has been processed. The event will also be removed before the callback is executed.
        /// </summary>
        /// <param name="callback">Optional callback to be executed after the event has been processed.</param>
        public SignalSource(Action callback = null)
        {
            Callback = callback;
        }

        /// <summary>
        /// Optional callback to be executed after the event has been processed.
        /// </summary>
        public Action Callback { get; }

        /// <summary>
        /// This event has to be triggered in order to signal the event source and to unblock <see cref="MultiSignalTask.WaitForSignalAsync()"/>.
        /// </summary>
        public event EventHandler Signaled;

        /// <summary>
        /// Trigger the event managed by the signal source.
        /// </summary>
        public void Trigger()
        {
            // Raised synchronously on the caller's thread. Does nothing when no one is subscribed.
            Signaled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Attach to the event.
        /// </summary>
        public virtual void Attach()
        {
        }

        /// <summary>
        /// Detach from the event.
        /// </summary>
        public virtual void Detach()
        {
        }
    }
}
