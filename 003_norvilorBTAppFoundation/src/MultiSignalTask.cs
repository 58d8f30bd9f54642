using System;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation
{
	/// <summary>
	/// One-time wait operation capable of watching for multiple signal sources and cancellation tokens.
	/// </summary>
	public class MultiSignalTask
    {
		/// <summary>
		/// Obtain simple CancellationToken with a timeout set
		/// </summary>
		/// <returns>The timeout to CancellationToken conversion.</returns>
		/// <param name="timeoutSeconds">Timeout in seconds</param>
		public CancellationToken GetTimeoutSecondsToken(int timeoutSeconds) 
		{
			// Each call creates its own source. Passing 1 gives a token that cancels after one
			// second.
			var cts = new CancellationTokenSource();
			cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
			return cts.Token;
		}

		/// <summary>
		/// Completes true on the first event the predicate accepts (any event when the predicate is
		/// null), and false when the token cancels. Both paths remove the handler, and TrySetResult
		/// ignores whichever outcome comes second.
		/// </summary>
		public Task<bool> WaitForEventAsync<T>(Action<EventHandler<T>> addEventHandler,
			Action<EventHandler<T>> removeEventHandler,
			Predicate<T> predicate = null,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			if (addEventHandler == null)
			{
				throw new ArgumentNullException(nameof(addEventHandler));
			}

			if (removeEventHandler == null)
			{
				throw new ArgumentNullException(nameof(removeEventHandler));
			}

			// Running continuations asynchronously keeps the awaiting code from running inside the
			// event raiser or the cancellation callback.
			var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			IDisposable dispose = null;
			// Added before the registration, whose callback runs at once for a token already
			// cancelled and must find the handler to remove.
			addEventHandler(HandleEvent);
			if (cancellationToken.CanBeCanceled)
			{
				dispose = cancellationToken.Register(() =>
				{
					removeEventHandler(HandleEvent);
					dispose?.Dispose();
					tcs.TrySetResult(false);
				});
			}

			return tcs.Task;

			void HandleEvent(object sender, T e)
			{
				if (predicate?.Invoke(e) ?? true)
				{
					removeEventHandler(HandleEvent);
					dispose?.Dispose();
					tcs.TrySetResult(true);
				}
			}
		}

	    /// <summary>
	    /// Initializes a new instance of the <see cref="MultiSignalTask"/> class.
	    /// </summary>
	    public MultiSignalTask()
	    {
	    }

	    /// <summary>
	    /// Initializes a new instance of the <see cref="MultiSignalTask"/> class.
	    /// </summary>
	    /// <param name="signalSources">A non-empty array of signal sources to watch.</param>
	    public MultiSignalTask(params SignalSource[] signalSources)
        {
			// Throws for a null or empty array. The parameterless constructor leaves the sources
			// null.
			this.signalSources = signalSources ?? throw new ArgumentNullException(nameof(signalSources));
	        if (signalSources.Length == 0)
	        {
				throw new ArgumentException("At least one signal source must be given.", nameof(signalSources));
			}
        }

	    private readonly SignalSource[] signalSources;
	    private readonly object syncRoot = new object();
	    private bool isActive;

	    /// <summary>
	    /// Wait for a signal source to be triggered.
	    /// </summary>
	    /// <remarks>
	    /// * This method blocks until a watched event is raised and simultaneously processed.
	    /// * All attached event handlers of the watched events must have been executed until this method returns.
	    /// * Asynchronous event handlers using async void will behave differently. This method will return without await.
	    /// </remarks>
	    public Task<int> WaitForSignalAsync()
	    {
		    return WaitForSignalAsync(TimeSpan.Zero);
	    }

		/// <summary>
	    /// Wait for a signal source to be triggered.
	    /// </summary>
	    /// <param name="timeout">Maximum duration to wait or <see cref="TimeSpan.Zero"/>.</param>
	    /// <returns>
	    /// Index of the signaled <see cref="SignalSource"/> or <c>-1</c> if the wait timed out.
		/// Usually <c>-1</c> indicates that the synchronizing object has been cancelled.
		/// </returns>
	    /// <exception cref="ArgumentOutOfRangeException"><paramref name="timeout"/> is negative.</exception>
	    /// <exception cref="InvalidOperationException">
	    /// The <see cref="MultiSignalTask"/> is already waiting for a signal or has not been properly initialized.
	    /// </exception>
	    /// <remarks>
	    /// * This method blocks until a watched event is raised and simultaneously processed.
	    /// * All attached event handlers of the watched events must have been executed until this method returns.
	    /// * Asynchronous event handlers using async void will behave differently. This method will return without await.
		/// </remarks>
		public Task<int> WaitForSignalAsync(TimeSpan timeout)
        {
	        // Zero means wait without a time limit.
	        if (timeout < TimeSpan.Zero)
	        {
				throw new ArgumentOutOfRangeException(nameof(timeout), "Timeout must be non-negative.");
			}

	        var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
	        var cancellationToken = CancellationToken.None;
	        CancellationTokenSource timeoutSource = null;
	        // When the timeout expires, HandleCancelled runs and the task yields -1.
	        if (timeout > TimeSpan.Zero)
	        {
		        timeoutSource = new CancellationTokenSource();
		        cancellationToken = timeoutSource.Token;
		        timeoutSource.CancelAfter(timeout);
	        }

	        IDisposable disposeCancellationRegistration = null;
	        bool signaled = false;

	        // cannot normalize this with EventSignalSource because the Attach / Detach timing depends on isActive
	        void HandleEvent(object sender, EventArgs e)
	        {
		        // The lock and the signaled flag let only the first of a signal or a cancellation
		        // complete the wait.
		        lock (syncRoot)
		        {
					if (HandleEventCore())
					{
						for (int index = 0; index < signalSources.Length; index++)
						{
							var signalSource = signalSources[index];
							// The sender is the SignalSource that raised Signaled, matched by
							// reference to find its index.
							if (signalSource == sender)
							{
								// Sources are detached before the callback runs, so a callback
								// that triggers a source doesn't re-enter this handler.
								isActive = false;
								Cleanup(ignoreErrors: false);
								try
								{
									signalSource.Callback?.Invoke();
									tcs.TrySetResult(index);
								}
								catch (Exception ex)
								{
									// A throwing callback faults the task instead of returning the
									// index.
									tcs.TrySetException(ex);
								}
								break;
							}
						}
					}
		        }
			}

	        void HandleCancelled()
	        {
		        lock (syncRoot)
		        {
					if (HandleEventCore())
					{
						isActive = false;
						Cleanup(ignoreErrors: false);
					}
		        }

				// Runs outside the lock. If a signal already completed the task, this result is
				// ignored.
				tcs.TrySetResult(-1);

			}
			
	        lock (syncRoot)
	        {
		        // Only one wait at a time per instance.
		        if (isActive)
		        {
			        throw new InvalidOperationException("Operation not allowed. MultiSignalTask is already waiting for completion.");
		        }

		        if (signalSources == null)
		        {
			        throw new InvalidOperationException("Operation not allowed. MultiSignalTask has no signal sources.");
		        }

		        // Set before attaching, so that a signal or time-out met while attaching ends the wait
		        // for good.
		        isActive = true;
		        try
		        {
			        // Subscribes to Signaled before Attach, so an event raised while attaching is
			        // not lost.
			        foreach (var signalSource in signalSources)
			        {
				        signalSource.Signaled += HandleEvent;
			        }

			        // A source that signaled while attaching has ended the wait and detached them all.
			        for (int index = 0; index < signalSources.Length && !signaled; index++)
			        {
				        try
				        {
					        signalSources[index].Attach();
				        }
						catch (Exception ex)
						{
							// The index identifies which source failed to attach.
							throw new InvalidOperationException($"Failed to attach event on {nameof(SignalSource)} #{index}. See inner exception for details.", ex);
						}
			        }

			        if (cancellationToken.CanBeCanceled && !signaled)
			        {
				        disposeCancellationRegistration = cancellationToken.Register(HandleCancelled);
			        }
		        }
		        catch
		        {
			        // Undoes partial subscriptions and ignores Detach errors, so the original
			        // exception propagates.
			        isActive = false;
			        Cleanup(true);
			        throw;
		        }
	        }

	        return tcs.Task;

	        bool HandleEventCore()
	        {
		        if (!signaled)
		        {
			        signaled = true;
			        return true;
		        }

		        return false;
	        }

	        // Detaches every source, including sources never attached on the failure path.
	        void Cleanup(bool ignoreErrors)
	        {
		        disposeCancellationRegistration?.Dispose();
		        // Also stops the timer of a wait that a signal ended early.
		        timeoutSource?.Dispose();

		        foreach (var signalSource in signalSources)
		        {
			        signalSource.Signaled -= HandleEvent;
		        }

		        foreach (var signalSource in signalSources)
		        {
			        try
			        {
				        signalSource.Detach();
			        }
					catch
					{
						if (ignoreErrors) continue;
						throw;
					}
		        }
	        }
        }
    }
}
