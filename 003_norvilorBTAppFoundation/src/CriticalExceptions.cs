/*
 * Classifies exceptions as critical by type, after unwrapping reflection and aggregate wrappers.
 * IsCriticalApplicationException uses a narrower set that omits NullReferenceException and
 * SEHException. A null exception is never critical.
 */
namespace norvilor.BTApp.Foundation
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  static class CriticalExceptions
  {
    internal static bool IsCriticalException(Exception ex)
    {
      if (ex == null)
      {
        return false;
      }

      return Unwrap(ex).Any(
          unwrapped =>
              unwrapped is NullReferenceException ||
              unwrapped is StackOverflowException ||
              unwrapped is OutOfMemoryException ||
              unwrapped is System.Threading.ThreadAbortException ||
              unwrapped is System.Runtime.InteropServices.SEHException ||
              unwrapped is System.Security.SecurityException);
    }

    internal static bool IsCriticalApplicationException(Exception ex)
    {
      if (ex == null)
      {
        return false;
      }

      return Unwrap(ex).Any(
          unwrapped =>
              unwrapped is StackOverflowException ||
              unwrapped is OutOfMemoryException ||
              unwrapped is System.Threading.ThreadAbortException ||
              unwrapped is System.Security.SecurityException);
    }

    /// <summary>
    /// Unwraps one level only: a TargetInvocationException yields its inner exception, an
    /// AggregateException yields its direct InnerExceptions, and anything else yields itself. An
    /// aggregate nested in an aggregate is therefore judged as an AggregateException.
    /// </summary>
    internal static IEnumerable<Exception> Unwrap(Exception ex)
    {
      var targetInvocationException = ex as System.Reflection.TargetInvocationException;
      if (targetInvocationException != null && targetInvocationException.InnerException != null)
      {
        return new[] { targetInvocationException.InnerException };
      }

      var aex = ex as AggregateException;
      if (aex != null && aex.InnerException != null)
      {
        return aex.InnerExceptions;
      }

      return new[] { ex };
    }
  }
}
