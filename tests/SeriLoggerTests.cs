/*
 * Integration tests of SeriLogger. Hosts set up through Configure, ConfigureLog or the standalone
 * logger method each log one message, and each test checks where it landed: a log file, the
 * collector's Seq or Elasticsearch endpoints, a RabbitMQ exchange, or a CaptureSink that shows the
 * attached properties. A last theory expects a missing required setting to stop the host with an
 * ArgumentException naming that setting.
 */
using Logging.Library.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using Serilog;
using System.Text.Json;

public class SeriLoggerTests
{
    /// <summary>Logs through a host set up by SeriLogger.Configure; returns the events its logger saw.</summary>
    static List<Serilog.Events.LogEvent> LogThroughConfigure(Dictionary<string, string> settings, string message)
    {
        var capture = new CaptureSink();
        using var host = Hosts.Generic(settings)
            .UseSerilog((context, configuration) =>
            {
                // Configure runs first and the capture sink is added after it, so the captured
                // events carry the same enrichment as the configured sinks.
                SeriLogger.Configure(context, configuration);
                configuration.WriteTo.Sink(capture);
            })
            .Build();
        host.Services.GetRequiredService<ILogger<SeriLoggerTests>>().LogInformation(message);
        return capture.Events;
    }

    [Fact]
    public void FileLocation_WritesTheEventUnderLogFilePath_WithoutServiceNameNamedAfterTheHost()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;

        var events = LogThroughConfigure(new() { ["LogConfig:Location"] = "0", ["LogConfig:LogFilePath"] = folder }, "written to a file");

        // Expects exactly one file matching log*.txt in the fresh temp folder, holding the level
        // tag and the message.
        Assert.Contains("[INF] written to a file", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "log*.txt"))));
        var logged = events.Last();
        // Serilog renders a string property value in quotes, hence the escaped quotes. The values
        // are the host's application and environment names.
        Assert.Equal($"\"{Hosts.AppName}\"", logged.Properties["Application"].ToString());
        Assert.Equal("\"Testing\"", logged.Properties["Environment"].ToString());
    }

    /// <summary>
    /// The Seq row is matched by kind alone. The Elasticsearch row expects the index "applogs-",
    /// the lowercased app name, the environment and the current UTC month, for example
    /// applogs-testhost-testing-2024-05.
    /// </summary>
    [Theory]
    [InlineData("1", "Seq events")]
    [InlineData("4", "Elasticsearch bulk into applogs-testhost-testing-{month}")]
    public void RemoteLocation_SendsTheEventToItsServer(string location, string arrives)
    {
        var message = "sent to location " + location;

        // The Elastic Uri aims at the collector for location 4, and the Seq URL comes from the
        // Hosts defaults.
        LogThroughConfigure(new() { ["LogConfig:Location"] = location, ["LogConfig:ElasticConfiguration:Uri"] = StandIn.Url(StandIn.ElasticPort) }, message);

        var request = StandIn.WaitFor(arrives.Replace("{month}", $"{DateTime.UtcNow:yyyy-MM}"), message);
        Assert.Contains("\"Application\":\"TestHost\"", request.Content);
    }

    [Fact]
    public void ConfigureLog_FromTheServiceProvider_SendsTheEventToSeq()
    {
        var builder = Hosts.Application(new() { ["LogConfig:Location"] = "1" });
        builder.Services.AddSerilog(SeriLogger.ConfigureLog);

        // The using block disposes the host, and with it the logger and its sinks, before the
        // wait.
        using (var host = builder.Build())
            host.Services.GetRequiredService<ILogger<SeriLoggerTests>>().LogInformation("configured from the service provider");

        StandIn.WaitFor("Seq events", "configured from the service provider");
    }

    [Fact]
    public void AddCalravexLogging_ReturnsALoggerThatSendsToSeq()
    {
        var builder = Hosts.Application(new() { ["LogConfig:Location"] = "1" });

        // Disposing the returned logger ends its sinks, so the batched Seq event is sent before
        // the wait.
        using (var logger = builder.AddCalravexLogging(builder.Configuration))
            logger.Information("sent by the standalone logger");

        StandIn.WaitFor("Seq events", "sent by the standalone logger");
    }

    [Fact]
    public async Task RabbitMQLocation_PublishesTheJsonEventToTheExchangeNamedByQueueName()
    {
        await using var connection = await new ConnectionFactory { HostName = "127.0.0.1", Port = 5672 }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // A fresh exchange name keeps messages from other runs out. A fanout exchange sends every
        // message to the server-named queue bound with an empty routing key.
        var exchange = "logs-" + Guid.NewGuid().ToString("N");
        await channel.ExchangeDeclareAsync(exchange, ExchangeType.Fanout, autoDelete: true);
        var queue = (await channel.QueueDeclareAsync()).QueueName;
        await channel.QueueBindAsync(queue, exchange, "");

        // QueueName is set to the exchange name, and the message is expected on the queue bound to
        // that exchange.
        LogThroughConfigure(new()
        {
            ["LogConfig:Location"] = "2",
            ["LogConfig:RabbitMQConfig:HostName"] = "127.0.0.1",
            ["LogConfig:RabbitMQConfig:Port"] = "5672",
            ["LogConfig:RabbitMQConfig:UserName"] = "guest",
            ["LogConfig:RabbitMQConfig:Password"] = "guest",
            ["LogConfig:RabbitMQConfig:QueueName"] = exchange,
        }, "published to RabbitMQ");

        // Tries up to 51 reads, 100 ms apart, so about 5 seconds, because the sink publishes in
        // batches.
        var message = await channel.BasicGetAsync(queue, autoAck: true);
        for (var i = 0; message == null && i < 50; i++)
        {
            await Task.Delay(100);
            message = await channel.BasicGetAsync(queue, autoAck: true);
        }
        Assert.NotNull(message);
        // The body is expected as JSON with MessageTemplate and a Properties object holding the
        // Environment enrichment.
        var logged = JsonDocument.Parse(message.Body).RootElement;
        Assert.Equal("published to RabbitMQ", logged.GetProperty("MessageTemplate").GetString());
        Assert.Equal("Testing", logged.GetProperty("Properties").GetProperty("Environment").GetString());
    }

    /// <summary>
    /// Rows: RabbitMQ with an empty UserName gives "UserName"; Seq with the default URL overridden
    /// by "" gives "SeqConfiguration.ServerUrl"; Elasticsearch with an index but no Uri gives
    /// "elasticUri". The other RabbitMQ keys are always set, so only the named one is missing.
    /// </summary>
    [Theory]
    [InlineData("2", "LogConfig:RabbitMQConfig:UserName", "", "UserName")]
    [InlineData("1", "LogConfig:SeqConfiguration:ServerUrl", "", "SeqConfiguration.ServerUrl")]
    [InlineData("4", "LogConfig:ElasticConfiguration:DefaultIndex", "logs", "elasticUri")]
    public void MissingRequiredSetting_StopsTheStartWithArgumentExceptionNamingIt(string location, string key, string value, string name)
    {
        var settings = new Dictionary<string, string>
        {
            ["LogConfig:Location"] = location,
            ["LogConfig:RabbitMQConfig:HostName"] = "127.0.0.1",
            ["LogConfig:RabbitMQConfig:Password"] = "guest",
            ["LogConfig:RabbitMQConfig:QueueName"] = "logs",
            [key] = value,
        };

        var error = Assert.ThrowsAny<ArgumentException>(() => LogThroughConfigure(settings, "never logged"));

        Assert.Equal(name, error.ParamName);
    }
}
