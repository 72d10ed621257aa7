/*
 * Declares an exception type that adds only a parameterless constructor.
 */
namespace MeldeZa
{
    internal sealed class IdentityStateException : System.Exception { public IdentityStateException() {} }
}
