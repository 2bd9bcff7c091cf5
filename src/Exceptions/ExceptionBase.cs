/*
 * Base for the exceptions that ExceptionHandlingMiddleware maps to HTTP errors. It keeps the
 * message, the correlation id, the critical level, an optional code, optional business, user and
 * trace ids, and extra data, all read-only after construction.
 */
using RalneRex.Src.Enums;

namespace RalneRex.Src.Exceptions
{
    public class ExceptionBase : Exception
    {
        public ExceptionBase(string exceptionMessage, Guid correlationId, _CriticalLevel criticalLevel, Guid? businessId = null, Guid? userId = null, Guid? traceId = null, object? data = null, long? exceptionCode = null) : base(exceptionMessage)
        {
            ExceptionMessage = exceptionMessage;
            CorrelationId = correlationId;
            CriticalLevel = criticalLevel;
            ExceptionCode = exceptionCode;
            BusinessId = businessId;
            TraceId = traceId;
            UserId = userId;
            Data = data;
        }

        public string ExceptionMessage { get; }
        public Guid CorrelationId { get; }
        public _CriticalLevel CriticalLevel { get; }
        public long? ExceptionCode { get; }
        public Guid? BusinessId { get; }
        public Guid? TraceId { get; }
        public Guid? UserId { get; }
        /// <summary>
        /// Hides Exception.Data: a reference typed as ExceptionBase sees this object, while one
        /// typed as Exception sees the base dictionary.
        /// </summary>
        public object? Data { get; }
    }
}
