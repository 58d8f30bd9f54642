using System;

namespace norvilor.BTApp.Foundation
{
    /// <summary>
    /// Event handler driven signal source.
    /// </summary>
    public class EventSignalSource : SignalSource
    {
	    /// <summary>
	    /// Delegates that add or remove a handler on a non-generic event, e.g. h =&gt;
	    /// source.Changed += h.
	    /// </summary>
	    private readonly Action<EventHandler> addEventHandler;
	    private readonly Action<EventHandler> removeEventHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventSignalSource"/> class.
        /// </summary>
        /// <param name="addEventHandler">A callback method to add an event handler.</param>
        /// <param name="removeEventHandler">A callback method to remove an event handler.</param>
        /// <param name="callback">Optional callback to be executed after the event has been processed.</param>
        public EventSignalSource(Action<EventHandler> addEventHandler, Action<EventHandler> removeEventHandler, Action callback = null) : base(callback)
        {
	        this.addEventHandler = addEventHandler ?? throw new ArgumentNullException(nameof(addEventHandler));
	        this.removeEventHandler = removeEventHandler ?? throw new ArgumentNullException(nameof(removeEventHandler));
        }

        /// <summary>
        /// Attach to the event.
        /// </summary>
        public override void Attach()
        {
            // Removal works because delegates for the same method and instance compare equal. Each
            // Attach adds one more subscription.
            this.addEventHandler(this.OnSignal);
        }

        /// <summary>
        /// Detach from the event.
        /// </summary>
        public override void Detach()
        {
            this.removeEventHandler(this.OnSignal);
        }

        /// <summary>
        /// The event args are discarded; only the occurrence matters.
        /// </summary>
        private void OnSignal(object sender, EventArgs e) => this.Trigger();
    }
}
