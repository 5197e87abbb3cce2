/*
 * Integration tests that register one of the library's OpenTelemetry logging or tracing extensions
 * on an application host, aim its exporters at the local collector and wait there for the record
 * or span. Each test builds the host, logs or sends one HttpClient request, disposes the host, and
 * then looks up the collector's queue by kind, path and content. The collector prints the readable
 * text of protobuf bodies, so a log message or a request path can be found in the exported bytes.
 */
using Logging.Library.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Trace;

public class OpenTelemetryTests
{
    /// <summary>
    /// Sets one HTTP/protobuf exporter on the collector's Seq port at the given path, with a Seq
    /// URL set as well.
    /// </summary>
    static LogConfig WithExporter(string path) => new()
    {
        SeqConfiguration = new SeqConfiguration { ServerUrl = StandIn.Url(StandIn.SeqPort) },
        OtlpExporters = [new OtlpExporter { Endpoint = StandIn.Url(StandIn.SeqPort) + path, Protocol = OtlpExportProtocol.HttpProtobuf }],
    };

    static void LogThroughHost(HostApplicationBuilder builder, string message)
    {
        // Disposing the host at the end of this method shuts down the logger provider, which
        // flushes the batched export before the test waits.
        using var host = builder.Build();
        host.Services.GetRequiredService<ILogger<OpenTelemetryTests>>().LogInformation(message);
    }

    /// <summary>An HttpClient request to the stand-in, traced by the host's tracer provider.</summary>
    static async Task SendTracedRequest(HostApplicationBuilder builder, string path)
    {
        using var host = builder.Build();
        // Resolving the TracerProvider creates it, so its HttpClient instrumentation listens
        // before the request. The host is never started, so nothing else would resolve it.
        host.Services.GetRequiredService<TracerProvider>();
        using var client = new HttpClient();
        // The collector answers such a path as Unknown with 404. Only the span, which carries the
        // URL, matters here.
        await client.GetAsync(StandIn.Url(StandIn.SeqPort) + path);
    }

    [Fact]
    public void CustomLogging_SendsTheRecordToTheOtlpExporter()
    {
        var builder = Hosts.Application([]);
        builder.Logging.AddCustomOpenTelemetryLogging(builder.Configuration, builder.Environment, WithExporter("/v1/logs"));

        LogThroughHost(builder, "custom OpenTelemetry record");

        Assert.Contains(Hosts.AppName, StandIn.WaitFor("OTLP logs /v1/logs", "custom OpenTelemetry record").Content);
    }

    [Fact]
    public void Logging_SendsTheRecordToTheOtlpExporterAndTheElasticGrpcExporter()
    {
        var builder = Hosts.Application([]);
        var logConfig = WithExporter("/v1/logs");
        // Pointing the Elastic Uri at the gRPC port makes the test expect a second log export over
        // OTLP gRPC, at the LogsService Export path.
        logConfig.ElasticConfiguration.Uri = StandIn.Url(StandIn.GrpcPort);
        builder.Logging.AddOpenTelemetryLogging(builder.Configuration, builder.Environment, logConfig);

        LogThroughHost(builder, "record for every log exporter");

        StandIn.WaitFor("OTLP logs /v1/logs", "record for every log exporter");
        StandIn.WaitFor("OTLP logs /opentelemetry.proto.collector.logs.v1.LogsService/Export", "record for every log exporter");
    }

    [Fact]
    public async Task TracingWithInstrumentation_SendsHttpClientSpans()
    {
        var builder = Hosts.Application([]);
        builder.Services.AddTracing(builder, builder.Configuration, WithExporter("/v1/traces"));

        await SendTracedRequest(builder, "/instrumented");

        StandIn.WaitFor("OTLP traces /v1/traces", "/instrumented");
    }

    [Fact]
    public async Task SeqTracingFromConfiguration_SendsSpansToSeqWithTheApiKey()
    {
        // No LogConfig is passed: Location 1 and the API key come from configuration, and the
        // spans are expected on Seq's ingest path carrying the key as a header.
        var builder = Hosts.Application(new() { ["LogConfig:Location"] = "1", ["LogConfig:SeqConfiguration:ApiKey"] = "secret" });
        builder.Services.AddTracing(builder, builder.Configuration);

        await SendTracedRequest(builder, "/seq-traced");

        Assert.Equal("secret", StandIn.WaitFor("OTLP traces /ingest/otlp/v1/traces", "/seq-traced").Headers["X-Seq-ApiKey"]);
    }

    [Fact]
    public async Task OpenTelemetryTracing_SendsSpansToTheOtlpExporterAndZipkin()
    {
        var builder = Hosts.Application([]);
        var logConfig = WithExporter("/v1/traces");
        // A Zipkin endpoint on the collector's Zipkin port, so the spans are expected both there
        // and at the OTLP exporter.
        logConfig.ZipkinEndpoint = StandIn.Url(StandIn.ZipkinPort) + "/api/v2/spans";
        builder.Services.AddOpenTelemetryTracing(builder, builder.Configuration, logConfig);

        await SendTracedRequest(builder, "/opentelemetry-traced");

        StandIn.WaitFor("OTLP traces /v1/traces", "/opentelemetry-traced");
        StandIn.WaitFor("Zipkin spans", "/opentelemetry-traced");
    }

    [Fact]
    public async Task OpenTelemetryTracing_WithAnExporterBoundWithoutAProtocol_SendsSpansOverHttpProtobuf()
    {
        // Only Endpoint is bound. An OTLP gRPC export would arrive at a TraceService Export path,
        // so a match on "/ingest/otlp/v1/traces" shows that HTTP/protobuf was used.
        var builder = Hosts.Application(new() { ["LogConfig:OtlpExporters:0:Endpoint"] = StandIn.Url(StandIn.SeqPort) + "/ingest/otlp/v1/traces" });
        builder.Services.AddOpenTelemetryTracing(builder, builder.Configuration, builder.Configuration.GetSection("LogConfig").Get<LogConfig>());

        await SendTracedRequest(builder, "/bound-without-protocol");

        StandIn.WaitFor("OTLP traces /ingest/otlp/v1/traces", "/bound-without-protocol");
    }
}
