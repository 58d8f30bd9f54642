using System;
using System.Threading;

namespace norvilor.BTApp.Foundation
{
    /// <summary>
    /// Collection of throttling interference resistance functions.
    /// </summary>
    public static class Throttling
    {
        /// <summary>
        /// -1 ms is the timer's infinite value, which keeps it disabled.
        /// </summary>
        private static TimeSpan Infinite { get; } = TimeSpan.FromMilliseconds(-1);

        /// <summary>
        /// Creates a debounced <see cref="Action"/> that not triggers unless the period set by this function
        /// expires without being called again.
        /// </summary>
        /// <param name="action">The original action to be debounced.</param>
        /// <param name="startDelay">Delay to debounce <paramref name="action"/> calls.</param>
        /// <returns>A debounced <see cref="Action"/>.</returns>
        /// <remarks>
        /// * This callback is assumed to not be called more than once at the same moment.
        /// * The caller is responsible to block concurrency.
        /// </remarks>
        public static Action Debounce(this Action action, TimeSpan startDelay)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (startDelay <= TimeSpan.Zero) throw new ArgumentException("Value must be greater than zero.", nameof(startDelay));

            // The timer starts disabled. Each call restarts the countdown, so the action runs once
            // on a thread pool thread after calls stop. With 300 ms and calls at 0, 100 and 200
            // ms, it runs at about 500 ms.
            var timer = new Timer(state =>
            {
                action();
            }, null, (int)Infinite.TotalMilliseconds, (int)Infinite.TotalMilliseconds);

            return () =>
            {
                timer.Change(startDelay, Infinite);
            };
        }
    }
}
