using System;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the handler inline on the reporting thread, so the value
    /// is applied before Report returns.
    /// </summary>
    public class NonSynchronizedProgress<T> : IProgress<T>
    {
        private readonly Action<T> handler;

        public NonSynchronizedProgress(Action<T> handler)
        {
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public void Report(T value)
        {
            handler(value);
        }
    }
}
