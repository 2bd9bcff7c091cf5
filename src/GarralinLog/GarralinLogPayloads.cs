/*
 * Defines two plain data shapes: an error payload with a criticality level, an optional numeric
 * code and arbitrary data, and Kafka log settings with defaults.
 */
using RalneRex.Src.Enums;


namespace RalneRex.Src.GarralinLog
{
    public class ErrorPayload
    {
        public _CriticalLevel CriticalLevel { get; set; }
        public long? ExceptionCode { get; set; }
        public object? Data { get; set; }
    }

    public class KafkaSettings
    {
        /// <summary>
        /// Configuration section name for these settings; RetryBackoffMs defaults to five seconds.
        /// </summary>
        public const string SectionName = "GarralinLogs";
        public string BootstrapServers { get; set; } = string.Empty;
        public string LogTopic { get; set; } = "log-events-dev";
        public string ServiceName { get; set; } = string.Empty;
        public int RetryBackoffMs { get; set; } = 5000;
    }
}
