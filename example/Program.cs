/*
 * Web app that binds LogConfig, adds Seq OTLP exporters for traces and metrics, sends logs through
 * Serilog with OpenTelemetry tracing, and logs on each GET of "/".
 */
using Logging.Library.Extensions;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
var logConfig = builder.Configuration.GetSection("LogConfig").Get<LogConfig>();
logConfig.AddSeqOtlpExporterIfConfigured("traces");
logConfig.AddSeqOtlpExporterIfConfigured("metrics");

builder.Host.UseSerilog(SeriLogger.Configure);
builder.Services.AddOpenTelemetryTracing(builder, builder.Configuration, logConfig);

var app = builder.Build();
app.MapGet("/", (ILogger<Program> logger) =>
{
    logger.LogInformation("Hello from the example");
    return "logged";
});
app.Run();
