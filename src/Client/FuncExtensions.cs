using System;
using System.Linq.Expressions;

namespace Xamarin.Messaging.Client
{
    public static class FuncExtensions
    {
        /// <summary>
        /// Adapts a function to a <see cref="Func{TResult}"/> of the given result type, converting its result.
        /// </summary>
        public static Delegate Adapt<T>(this Func<T> function, Type resultType)
        {
            var body = Expression.Convert(Expression.Invoke(Expression.Constant(function)), resultType);
            return Expression.Lambda(typeof(Func<>).MakeGenericType(resultType), body).Compile();
        }
    }
}
