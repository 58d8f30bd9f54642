using System;
using System.Runtime.ExceptionServices;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Outcome of a merge. A failure always carries a captured exception; a success never does.
    /// </summary>
    public class MergeLubricatorResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MergeLubricatorResult"/> class.
        /// </summary>
        /// <param name="succeeded">
        /// A value indicating whether the merge process has succeeded.
        /// </param>
        /// <param name="exception">
        /// The captured exception that describes what went wrong while making the changes, if any.
        /// </param>
        private MergeLubricatorResult(bool succeeded, ExceptionDispatchInfo exception)
        {
            Succeeded = succeeded;
            Exception = exception;
        }

        /// <summary>
        /// Gets a value indicating whether the merge process has succeeded.
        /// </summary>
        public bool Succeeded { get; }

        /// <summary>
        /// Gets the captured exception that describes what went wrong while making the changes, if any.
        /// </summary>
        public ExceptionDispatchInfo Exception { get; }

        /// <summary>
        /// Gets a complete <see cref="MergeLubricatorResult"/>.
        /// </summary>
        /// <returns>
        /// The completed <see cref="MergeLubricatorResult"/>.
        /// </returns>
        public static MergeLubricatorResult Completed()
        {
            // A success never has an exception, so callers can rely on Exception being null
            // whenever Succeeded is true.
            return new MergeLubricatorResult(true, null);
        }

        /// <summary>
        /// Gets a failed <see cref="MergeLubricatorResult"/>.
        /// </summary>
        /// <param name="exception">
        /// The captured exception that describes what went wrong while making the changes.
        /// </param>
        /// <returns>
        /// The failed <see cref="MergeLubricatorResult"/>.
        /// </returns>
        public static MergeLubricatorResult Failed(ExceptionDispatchInfo exception)
        {
            // A failure without an exception is refused, so Exception is non-null whenever
            // Succeeded is false.
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            // ExceptionDispatchInfo keeps the original stack trace, so Throw() can rethrow the
            // exception later.
            return new MergeLubricatorResult(false, exception);
        }
    }
}
