// Stand-in for the netfx "Guard" source package, which no registry serves; compiled into the assembly
// that uses it, as that package is. Only the member that src/ calls.
using System;
using System.Linq.Expressions;

static class Guard
{
	public static void NotNull<T> (Expression<Func<T>> reference, T value)
	{
		if (value == null)
			throw new ArgumentNullException (((MemberExpression)reference.Body).Member.Name);
	}
}
