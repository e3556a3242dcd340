/*
 * Declares an internal sealed attribute with no members in System.Runtime.CompilerServices.
 */
namespace System.Runtime.CompilerServices
{
	sealed class IsReadOnlyAttribute : Attribute
	{
	}
}
