/*
 * Message-only exception that does not derive from ExceptionBase, so the middleware answers it
 * with a generic 500.
 */
namespace RalneRex.Src.Exceptions
{
    public sealed class DomainValidationException : Exception
    {
        public DomainValidationException(string message) : base(message) { }
    }
}
