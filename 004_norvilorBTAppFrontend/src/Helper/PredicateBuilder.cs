using System;
using System.Linq.Expressions;

namespace norvilor.BTApp.Frontend.Helper
{
    /// <summary>
    /// Builds a filter expression one condition at a time.
    /// </summary>
    public static class PredicateBuilder
    {
        public static Expression<Func<T, bool>> True<T>()
        {
            return item => true;
        }

        /// <summary>
        /// Both conditions must hold; the right one is invoked with the left one's parameter.
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var invokedRight = Expression.Invoke(right, left.Parameters);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, invokedRight), left.Parameters);
        }
    }
}
