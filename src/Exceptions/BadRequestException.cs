/*
 * Exception that the middleware answers with HTTP 400 and the thrower's own message. When no
 * critical level is given, the enum's default (zero) value is used.
 */
using RalneRex.Src.Enums;

namespace RalneRex.Src.Exceptions
{
    public class BadRequestException : ExceptionBase
    {
        public BadRequestException(string exceptionMessage, Guid correlationId, _CriticalLevel? criticalLevel = null, Guid? businessId = null, Guid? userId = null, Guid? traceId = null, object? data = null, long? exceptionCode = null) :
            base(exceptionMessage, correlationId, criticalLevel ?? default, businessId, userId, traceId, data, exceptionCode)
        {
        }
    }
}
