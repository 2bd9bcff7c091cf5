/*
 * Keeps one process-wide Kafka producer and its settings in static fields. RegisterGarralinLog
 * reads the settings, registers them as a singleton and builds the producer; Produce sends a
 * GarralinLogDto as JSON to the log topic, keyed by service name. Until registration runs, Produce
 * does nothing, and each later registration replaces the producer for every caller.
 */
using System.Text.Json;
using Confluent.Kafka;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RalneRex.Src.GarralinLog
{
    public static class GarralinLogProducer
    {
        private static IProducer<string, string>? _producer;
        private static KafkaSettings _settings = new();

        public static void RegisterGarralinLog(this IServiceCollection services, IConfiguration configuration)
        {
            // A missing section falls back to default settings.
            var settings = configuration.GetSection(KafkaSettings.SectionName).Get<KafkaSettings>() ?? new KafkaSettings();
            services.AddSingleton(settings);

            _producer = new ProducerBuilder<string, string>(new ProducerConfig
            {
                BootstrapServers = settings.BootstrapServers,
                RetryBackoffMs = settings.RetryBackoffMs
            }).Build();
            _settings = settings;
        }

        public static void Produce(GarralinLogDto dto)
        {
            _producer?.Produce(_settings.LogTopic, new Message<string, string>
            {
                Key = _settings.ServiceName,
                Value = JsonSerializer.Serialize(dto)
            });
        }
    }
}
