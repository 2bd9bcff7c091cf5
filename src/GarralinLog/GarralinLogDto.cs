/*
 * Log record serialized as JSON onto the log topic: tracing ids, a key, a message, a level and an
 * arbitrary payload.
 */
namespace RalneRex.Src.GarralinLog
{
    public class GarralinLogDto
    {
        public Guid? BusinessId { get; set; }
        public Guid? TraceId { get; set; }
        public Guid? UserId { get; set; }
        public Guid CorrelationId { get; set; }
        public string? LogKey { get; set; }
        public string? Message { get; set; }
        public GarralinLogLevel LogLevel { get; set; }
        public object? Payload { get; set; }
    }
}
