/*
 * Declares an internal sealed marker attribute with no members.
 */
namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : System.Attribute { }
}
