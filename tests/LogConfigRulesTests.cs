/*
 * Unit tests, with no host or collector, of LogConfig rules: which OTLP exporters
 * GetExportersForType keeps for a signal, when AddSeqOtlpExporterIfConfigured adds a Seq exporter,
 * and how Location binds from a number.
 */
using Logging.Library.Enums;
using Logging.Library.Extensions;
using Microsoft.Extensions.Configuration;

public class LogConfigRulesTests
{
    const string Seq = "http://127.0.0.1:5341";

    /// <summary>
    /// With a Seq URL, exporters on another signal's Seq ingest path are dropped, and the metrics
    /// path is kept only with HasMetrics. For example, "traces" keeps "traces other". Without a
    /// URL, all four exporters are kept.
    /// </summary>
    [Theory]
    [InlineData("logs", false, Seq, "logs other")]
    [InlineData("traces", false, Seq, "traces other")]
    [InlineData("metrics", true, Seq, "metrics other")]
    [InlineData("metrics", false, Seq, "other")]
    [InlineData("metrics", false, null, "logs traces metrics other")]
    public void GetExportersForType_KeepsByTheSeqPathsOnlyWithASeqUrl(string type, bool hasMetrics, string serverUrl, string kept)
    {
        var config = new LogConfig { SeqConfiguration = new SeqConfiguration { ServerUrl = serverUrl, HasMetrics = hasMetrics } };
        foreach (var path in new[] { "/ingest/otlp/v1/logs", "/ingest/otlp/v1/traces", "/ingest/otlp/v1/metrics", "/other" })
            config.OtlpExporters.Add(new OtlpExporter { Endpoint = Seq + path });

        var exporters = LogConfigHelper.GetExportersForType(type, config);

        // Compares only the last path segment of each kept endpoint, in order.
        Assert.Equal(kept, string.Join(" ", exporters.Select(e => e.Endpoint.Split('/').Last())));
    }

    [Fact]
    public void GetExportersForType_WithNoExporters_IsEmpty()
    {
        Assert.Empty(LogConfigHelper.GetExportersForType("logs", new LogConfig { SeqConfiguration = new SeqConfiguration { ServerUrl = Seq } }));
    }

    /// <summary>
    /// Expected results: a trailing slash in the URL is not doubled, the key becomes the header
    /// "X-Seq-ApiKey=key", no key leaves the headers empty, and no URL adds nothing.
    /// </summary>
    [Theory]
    [InlineData(Seq + "/", "key", "HttpProtobuf " + Seq + "/ingest/otlp/v1/traces X-Seq-ApiKey=key")]
    [InlineData(Seq, null, "HttpProtobuf " + Seq + "/ingest/otlp/v1/traces ")]
    [InlineData(null, "key", "")]
    public void AddSeqOtlpExporterIfConfigured_AddsAnExporterForTheSignalOnlyWithAServerUrl(string serverUrl, string apiKey, string added)
    {
        var config = new LogConfig { SeqConfiguration = new SeqConfiguration { ServerUrl = serverUrl, ApiKey = apiKey } };

        config.AddSeqOtlpExporterIfConfigured("traces");

        Assert.Equal(added, string.Join(", ", config.OtlpExporters.Select(e => $"{e.Protocol} {e.Endpoint} {e.Headers}")));
    }

    [Fact]
    public void Location_BindsFromItsNumberWithoutChangingTheSharedDefaults()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection([new("LogConfig:Location", "2")]).Build();

        Assert.Equal(2, configuration.GetSection("LogConfig").Get<LogConfig>().Location.Value);
        // Binding creates a new instance through the converter, so the shared File and Seq stay 0
        // and 1, and a new LogConfig defaults to Seq.
        Assert.Equal((0, 1, 1), (LogStorageLocation.File.Value, LogStorageLocation.Seq.Value, new LogConfig().Location.Value));
    }
}
