/*
 * Wires the OpenTelemetry SDK into a host. One method sets up log export through ILoggingBuilder,
 * and the other registers tracing and metrics on the service collection. Both name the resource
 * after LogConfig.ServiceName or the host's application name and tag it with the environment name.
 * Each signal asks LogConfigHelper.GetExportersForType for its exporters and passes them to the
 * matching AddOtlpExporters overload. That overload registers one OTLP exporter per entry, or a
 * library-default exporter when the list is empty.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Logging.Library.Extensions
{
    public static class OpenTelemetryExtensions
    {
        public static ILoggingBuilder AddOpenTelemetryLogging(
        this ILoggingBuilder loggingBuilder, IConfiguration configuration, IHostEnvironment environment, LogConfig logConfig)
        {
            var serviceName = logConfig.ServiceName ?? environment.ApplicationName;

            // Removes the providers registered before this call, so logs then leave only through
            // OpenTelemetry; providers added after this call are unaffected.
            loggingBuilder.ClearProviders(); // opsiyonel, ama temiz başlangıç

            loggingBuilder.AddOpenTelemetry(logging =>
            {
                logging.SetResourceBuilder(
                    ResourceBuilder.CreateDefault()
                        .AddService(serviceName)
                        .AddAttributes(new Dictionary<string, object>
                        {
                            ["deployment.environment"] = environment.EnvironmentName
                        }));

                // These three settings export the formatted message, the active scopes and the
                // state key/value pairs with each record, not just the message template.
                logging.IncludeFormattedMessage = true;
                logging.IncludeScopes = true;
                logging.ParseStateValues = true;
                var exporters = LogConfigHelper.GetExportersForType("logs", logConfig);
                logging.AddOtlpExporters(exporters, logConfig);


                // Console export needs both the flag and the Development environment. With the
                // flag on in Production nothing reaches the console, because the default providers
                // were cleared above.
                if (logConfig.EnableConsoleLogging && environment.IsDevelopment())
                {
                    logging.AddConsoleExporter();
                }
            });

            return loggingBuilder;
        }


        public static OpenTelemetryBuilder AddOpenTelemetryTracing(
            this IServiceCollection services, IHostApplicationBuilder context,
            IConfiguration configuration, LogConfig logConfig)
        {
            var appName = logConfig.ServiceName ?? context.Environment.ApplicationName;
            return services.AddOpenTelemetry()
                // tracing veya metrics sağlayıcılarını ekle
                .ConfigureResource(builder =>
                {
                    builder.AddService(appName)
                        .AddAttributes(new Dictionary<string, object>
                        {
                            ["deployment.environment"] = context.Environment.EnvironmentName
                        });
                })
                .WithTracing(tracing =>
                {
                    // The empty options lambda keeps ASP.NET Core instrumentation at its defaults,
                    // so incoming requests and HttpClient calls each produce spans.
                    _ = tracing.AddAspNetCoreInstrumentation(options =>
                    {
                    }).AddHttpClientInstrumentation();

                    var exporters = LogConfigHelper.GetExportersForType("traces", logConfig);
                    tracing.AddOtlpExporters(exporters, logConfig);

                })
                .WithMetrics(metrics =>
                {
                    // If you have custom meters/ActivitySource (different from ApplicationName), just Add them:
                    metrics.AddMeter(appName);

                    _ = metrics
                        .AddAspNetCoreInstrumentation()
                        .AddHttpClientInstrumentation()
                        .AddRuntimeInstrumentation();

                    // Metrics reach a Seq metrics endpoint only when SeqConfiguration.HasMetrics
                    // is true.
                    var exporters = LogConfigHelper.GetExportersForType("metrics", logConfig);
                    metrics.AddOtlpExporters(exporters, logConfig);
                });
        }
    }

    /// <summary>
    /// All three overloads follow the same rule: one OTLP exporter per list entry, and the
    /// parameterless default only when the list is empty.
    /// </summary>
    public static class OtlpExporterExtensions
    {
        public static void AddOtlpExporters(this OpenTelemetryLoggerOptions loggingOptions, List<OtlpExporter> exporters, LogConfig config)
        {
            foreach (var exporter in exporters)
            {
                // Each foreach iteration has its own exporter variable, so every options callback
                // reads the entry it was registered for, even if the callback runs later when the
                // provider is built.
                loggingOptions.AddOtlpExporter(opt =>
                {
                    // new Uri throws UriFormatException for a relative or malformed endpoint
                    // string.
                    opt.Endpoint = new Uri(exporter.Endpoint);
                    opt.Protocol = exporter.Protocol;
                    if (!string.IsNullOrWhiteSpace(exporter.Headers))
                    {
                        // The string is passed as-is, for example "X-Seq-ApiKey=<key>" from
                        // AddSeqOtlpExporterIfConfigured; the SDK reads it as comma-separated
                        // key=value pairs.
                        opt.Headers = exporter.Headers;
                    }
                });
            }


            // Count() on a List is its element count, so this is an emptiness check. The
            // no-argument exporter then takes its endpoint and protocol from SDK defaults or
            // OTEL_EXPORTER_OTLP_* environment variables.
            if (exporters.Count() <= 0)
            {
                loggingOptions.AddOtlpExporter();
            }


            // The Elastic exporter is added in addition to the list entries or the fallback. It
            // uses gRPC and sets no headers.
            if (config.ElasticConfiguration?.Uri != null)
            {
                loggingOptions.AddOtlpExporter(
                    e =>
                    {
                        e.Endpoint = new Uri(config.ElasticConfiguration.Uri);
                        e.Protocol = OtlpExportProtocol.Grpc;
                    });
            }
        }



        public static void AddOtlpExporters(this TracerProviderBuilder builder, List<OtlpExporter> exporters, LogConfig config)
        {
            foreach (var exporter in exporters)
            {
                builder.AddOtlpExporter(opt =>
                {
                    opt.Endpoint = new Uri(exporter.Endpoint);
                    opt.Protocol = exporter.Protocol;
                    if (!string.IsNullOrWhiteSpace(exporter.Headers))
                    {
                        opt.Headers = exporter.Headers;
                    }
                });
            }

            // Zipkin varsa ekle
            if (!string.IsNullOrWhiteSpace(config.ZipkinEndpoint))
            {
                // Zipkin runs alongside OTLP and does not count toward the list, so an empty list
                // still adds the default OTLP exporter below.
                builder.AddZipkinExporter(o => o.Endpoint = new Uri(config.ZipkinEndpoint));
            }

            if (exporters.Count() <= 0)
            {
                builder.AddOtlpExporter();
            }
        }

        /// <summary>
        /// Metrics have no extra backend, so only the list entries or the default exporter get
        /// registered.
        /// </summary>
        public static void AddOtlpExporters(this MeterProviderBuilder builder, List<OtlpExporter> exporters, LogConfig config)
        {
            foreach (var exporter in exporters)
            {
                builder.AddOtlpExporter(opt =>
                {
                    opt.Endpoint = new Uri(exporter.Endpoint);
                    opt.Protocol = exporter.Protocol;
                    if (!string.IsNullOrWhiteSpace(exporter.Headers))
                    {
                        opt.Headers = exporter.Headers;
                    }
                });
            }

            if (exporters.Count() <= 0)
            {
                builder.AddOtlpExporter();
            }
        }
    }
}
