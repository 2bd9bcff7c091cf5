/*
 * Runs ExceptionHandlingMiddleware on a test server in front of one handler that, depending on the
 * path, either sets 401 or throws a chosen exception. The tests then check the JSON reply and the
 * Kafka log record. Known exception types keep their message, code and own correlation id. An
 * unknown one gets a fixed generic Persian message, a null code and the caller's x-correlation-id,
 * and its real message only reaches the log topic.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Confluent.Kafka;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RalneRex.Src.Exceptions;
using RalneRex.Src.GarralinLog;
using RalneRex.Src.Middlewares;

namespace RalneRex.Tests;

public class ExceptionHandlingMiddlewareTests
{
    /// <summary>
    /// Id given to thrown exceptions, so replies can be told apart from the header value.
    /// </summary>
    private static readonly Guid OwnId = Guid.NewGuid();

    private static async Task<IHost> StartAsync(Action<IServiceCollection> services) =>
        await new HostBuilder().ConfigureWebHost(web => web.UseTestServer()
            .ConfigureServices(services)
            .Configure(app =>
            {
                app.UseMiddleware<ExceptionHandlingMiddleware>();
                app.Run(context =>
                {
                    if (context.Request.Path == "/unauthorized")
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    else
                        throw context.Request.Path.Value switch
                        {
                            "/bad" => new BadRequestException("bad name", OwnId, exceptionCode: 7),
                            "/internal" => new InternalServerErrorException("store down", OwnId),
                            _ => new DomainValidationException("secret detail")
                        };
                    return Task.CompletedTask;
                });
            })).StartAsync();

    /// <summary>
    /// Sends a GET, adding x-correlation-id only when given, and parses the body as JSON whatever
    /// the status.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(IHost host, string path, Guid? correlationId = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (correlationId is not null)
            request.Headers.Add("x-correlation-id", correlationId.ToString());
        var response = await host.GetTestClient().SendAsync(request);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task Failures_become_json_replies()
    {
        using var host = await StartAsync(_ => { });
        var headerId = Guid.NewGuid();

        var (status, body) = await SendAsync(host, "/bad", headerId);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("bad name", body.GetProperty("exceptionMessage").GetString());
        Assert.Equal(7, body.GetProperty("exceptionCode").GetInt64());
        // The exception's own id wins over the x-correlation-id header sent with this request.
        Assert.Equal(OwnId, body.GetProperty("correlationId").GetGuid());

        (status, body) = await SendAsync(host, "/internal");
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal("store down", body.GetProperty("exceptionMessage").GetString());
        Assert.Equal(5, body.GetProperty("criticalLevel").GetInt32());

        (status, body) = await SendAsync(host, "/unauthorized", headerId);
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("دسترسی غیرمجاز", body.GetProperty("exceptionMessage").GetString());
        Assert.Equal(headerId, body.GetProperty("correlationId").GetGuid());

        (status, body) = await SendAsync(host, "/other", headerId);
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal("چند لحظه دیگر دوباره تلاش کنید", body.GetProperty("exceptionMessage").GetString());
        // The unknown exception's detail is replaced by a fixed message, and its code is null in
        // the reply.
        Assert.Equal(JsonValueKind.Null, body.GetProperty("exceptionCode").ValueKind);
        Assert.Equal(5, body.GetProperty("criticalLevel").GetInt32());
        Assert.Equal(headerId, body.GetProperty("correlationId").GetGuid());
    }

    [Fact]
    public async Task A_handled_failure_arrives_on_the_log_topic()
    {
        var mock = new ConsumerConfig { GroupId = "log-reader", AutoOffsetReset = AutoOffsetReset.Earliest };
        // This librdkafka setting makes the consumer start an in-process mock cluster with one
        // broker, so no separate Kafka server is needed.
        mock.Set("test.mock.num.brokers", "1");
        using var consumer = new ConsumerBuilder<string, string>(mock).Build();
        // An admin client sharing the consumer's handle reads the mock cluster's metadata to learn
        // the broker address.
        using var admin = new DependentAdminClientBuilder(consumer.Handle).Build();
        var broker = admin.GetMetadata(TimeSpan.FromSeconds(10)).Brokers[0];
        // These keys fill the GarralinLogs section read by RegisterGarralinLog: broker, topic and
        // message key.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["GarralinLogs:BootstrapServers"] = $"{broker.Host}:{broker.Port}",
            ["GarralinLogs:LogTopic"] = "central-logs",
            ["GarralinLogs:ServiceName"] = "orders"
        }).Build();
        // Registering here replaces the static producer, so later Produce calls go to the mock
        // broker.
        using var host = await StartAsync(services => services.RegisterGarralinLog(configuration));
        var correlationId = Guid.NewGuid();

        await SendAsync(host, "/other", correlationId);

        // Subscribing after the request still sees the earlier message, because AutoOffsetReset is
        // Earliest and the group has no stored offset.
        consumer.Subscribe("central-logs");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        ConsumeResult<string, string>? result;
        // Polls one second at a time until the message naming this request's correlation id
        // arrives or 30 seconds pass, skipping other log messages.
        do result = consumer.Consume(TimeSpan.FromSeconds(1));
        while ((result is null || !result.Message.Value.Contains(correlationId.ToString())) && DateTime.UtcNow < deadline);

        Assert.NotNull(result);
        Assert.Equal("orders", result.Message.Key);
        var log = JsonDocument.Parse(result.Message.Value).RootElement;
        // Property names keep their declared casing; LogKey is "Exception", and Message holds the
        // detail that was hidden from the reply.
        Assert.Equal(nameof(Exception), log.GetProperty("LogKey").GetString());
        Assert.Equal("secret detail", log.GetProperty("Message").GetString());
        Assert.Equal(correlationId, log.GetProperty("CorrelationId").GetGuid());
    }
}
