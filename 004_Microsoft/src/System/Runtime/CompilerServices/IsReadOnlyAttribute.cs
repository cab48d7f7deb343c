/*
 * Declares an internal, sealed attribute type in the CompilerServices namespace that has no
 * members.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
