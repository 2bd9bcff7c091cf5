/*
 * JSON body that the exception middleware writes for every handled error; the critical level
 * starts at Zero unless it is set.
 */
using RalneRex.Src.Enums;

namespace RalneRex.Src.DTOs.Responses
{
    public class ExceptionResponse
    {
        public string? ExceptionMessage { get; set; }
        public Guid CorrelationId { get; set; }
        public long? ExceptionCode { get; set; }
        public _CriticalLevel? CriticalLevel { get; set; } = _CriticalLevel.Zero;
    }
}
