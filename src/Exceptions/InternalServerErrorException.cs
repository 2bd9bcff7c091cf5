/*
 * Exception that the middleware answers with HTTP 500, passing its message and code through to the
 * client. When no critical level is given, it defaults to Five.
 */
using RalneRex.Src.Enums;

namespace RalneRex.Src.Exceptions
{
    public class InternalServerErrorException : ExceptionBase
    {
        public InternalServerErrorException(string exceptionMessage, Guid correlationId, _CriticalLevel? criticalLevel = null, Guid? businessId = null, Guid? userId = null, Guid? traceId = null, object? data = null, long? exceptionCode = null) :
            base(exceptionMessage, correlationId, criticalLevel ?? _CriticalLevel.Five, businessId, userId, traceId, data, exceptionCode)
        {
        }
    }
}
