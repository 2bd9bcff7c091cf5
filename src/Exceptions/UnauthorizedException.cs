/*
 * Exception that the middleware answers with HTTP 401 and a fixed message; the middleware also
 * throws it itself for empty 401 responses. When no critical level is given, the enum's default
 * value is used.
 */
using RalneRex.Src.Enums;

namespace RalneRex.Src.Exceptions
{
    public class UnauthorizedException : ExceptionBase
    {
        public UnauthorizedException(string exceptionMessage, Guid correlationId, _CriticalLevel? criticalLevel = null, Guid? businessId = null, Guid? userId = null, Guid? traceId = null, object? data = null, long? exceptionCode = null) :
            base(exceptionMessage, correlationId, criticalLevel ?? default, businessId, userId, traceId, data, exceptionCode)
        {
        }
    }
}
