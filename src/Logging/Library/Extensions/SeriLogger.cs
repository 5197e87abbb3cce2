/*
 * Builds the application's logging and telemetry from the "LogConfig" configuration section. Three
 * near-identical Serilog builders each set level overrides and enrichers, add Debug and Console
 * sinks in Development, then pick one storage sink by the numeric Value of LogConfig.Location.
 * They are a host-context delegate, a service-provider delegate and a host-builder extension that
 * returns a finished logger. The OpenTelemetry extensions replace the logging providers with an
 * OTLP log pipeline and register tracing and metrics. They route each configured OTLP exporter by
 * matching its endpoint suffix against Seq's ingest paths. No member keeps state; each reads its
 * settings afresh when called.
 */
using Logging.Library.Enums;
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
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.Elasticsearch;
using Serilog.Sinks.RabbitMQ;
using System.Net.Security;
using System.Security.Authentication;

namespace Logging.Library.Extensions;

/// <summary>
/// Stateless holder of logging setup; every member re-reads LogConfig and repeats the same sink
/// selection rather than sharing a helper.
/// </summary>
public static class SeriLogger
{
    /// <summary>
    /// Delegate shaped for a (HostBuilderContext, LoggerConfiguration) callback; each read of the
    /// property returns a new lambda, which mutates the configuration it is given in place.
    /// </summary>
    public static Action<HostBuilderContext, LoggerConfiguration> Configure =>
        (context, configuration) =>
        {
            // Binds the "LogConfig" section and falls back to a default LogConfig when the section
            // is missing, so logConfig is non-null from here on and the later null checks always
            // pass.
            var logConfig = context.Configuration.GetSection("LogConfig").Get<LogConfig>() ?? new LogConfig();
            // ServiceName takes priority over the host's ApplicationName; the result feeds the
            // Application property and the Elasticsearch index name.
            var applicationName = logConfig?.ServiceName ?? context.HostingEnvironment.ApplicationName;
            // Microsoft sources are floored at the configured LogEventLevel and System sources at
            // Error; log context, machine name and thread id are attached to every event.
            configuration
                    .MinimumLevel.Information()
                    .MinimumLevel.Override("Microsoft", logConfig?.LogEventLevel ?? LogEventLevel.Warning)
                    .MinimumLevel.Override("System", LogEventLevel.Error)
                    .Enrich.FromLogContext()
                    .Enrich.WithMachineName()
                    .Enrich.WithThreadId();

            // Debug and Console sinks share a short HH:mm:ss template and are added only in
            // Development, on top of whichever storage sink is chosen below.
            if (context.HostingEnvironment.IsDevelopment())
            {
                configuration.WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                   .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            }

            if (logConfig != null)
            {
                // The switch is seeded from LogConfig.LogEventLevel; calling ControlledBy after
                // Information makes the switch, not Information, the default minimum level, while
                // the Microsoft and System overrides still apply.
                var levelSwitch = new Serilog.Core.LoggingLevelSwitch(logConfig.LogEventLevel);
                configuration = configuration.MinimumLevel.ControlledBy(levelSwitch);
                // Location falls back to File when unset; the switch dispatches on its numeric
                // Value: 0 file, 1 Seq, 2 RabbitMQ, 4 Elasticsearch.
                LogStorageLocation storageLocation = logConfig?.Location ?? LogStorageLocation.File;
                switch (storageLocation.Value)
                {
                    case 0:
                        // The path is "/" + LogFilePath + "/log.txt", so a LogFilePath of
                        // "var/app" gives "/var/app/log.txt". Daily rolling inserts the period
                        // into the file name, 31 files are kept, and each file is capped at
                        // 1,073,741,824 bytes (1 GiB).
                        configuration.WriteTo.File("/" + logConfig.LogFilePath + "/log.txt",
                               rollingInterval: RollingInterval.Day,
                               outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                               retainedFileCountLimit: 31,
                               fileSizeLimitBytes: 1_073_741_824);
                        break;

                    case 1:
                        // ServerUrl goes through ThrowIfNullOrEmpty with the setting's name as its
                        // label; the ?? "" only hands WriteTo.Seq a non-null string.
                        NullArgumentException.ThrowIfNullOrEmpty(logConfig.SeqConfiguration?.ServerUrl, "SeqConfiguration.ServerUrl");
                        configuration.WriteTo.Seq(serverUrl: logConfig.SeqConfiguration?.ServerUrl ?? "");
                        break;

                    case 2:
                        // The bound sub-section is used as is; its UserName, Password, HostName
                        // and QueueName each go through ThrowIfNullOrEmpty before the sink is
                        // built.
                        var rabbitMqConfiguration = logConfig.RabbitMQConfig;
                        NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.UserName, "UserName");
                        NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.Password, "Password");
                        NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.HostName, "HostName");
                        NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.QueueName, "QueueName");
                        // Positional WriteTo.RabbitMQ overload. It takes a single-host array, the
                        // credentials and queue name, and Port, VirtualHost, SslEnabled and
                        // ServerName from config. Delivery is NonDurable, events are rendered by
                        // JsonFormatter, and emit failures are reported to Serilog's SelfLog.
                        configuration = configuration.WriteTo.RabbitMQ(
                            new[] { rabbitMqConfiguration.HostName },
                            rabbitMqConfiguration.UserName,
                            rabbitMqConfiguration.Password,
                            rabbitMqConfiguration.QueueName,
                            null,
                            RabbitMQDeliveryMode.NonDurable,
                            null,
                            rabbitMqConfiguration.Port,
                            rabbitMqConfiguration.VirtualHost,
                            null,
                            0,
                            rabbitMqConfiguration.SslEnabled,
                            rabbitMqConfiguration.ServerName,
                            SslProtocols.None,
                            SslPolicyErrors.None,
                            true,
                            50,
                            default,
                            null,
                            new JsonFormatter(),
                            false,
                            64,
                            LogEventLevel.Verbose,
                            EmitEventFailureHandling.WriteToSelfLog,
                            null);
                        break;

                    case 4:
                        // The URI goes through ThrowIfNullOrEmpty and is then parsed by new Uri,
                        // which throws UriFormatException for a malformed or relative value.
                        string? elasticUri = logConfig?.ElasticConfiguration.Uri;
                        NullArgumentException.ThrowIfNullOrEmpty(elasticUri, "elasticUri");

                        // IndexFormat is interpolated once, when the logger is configured. Service
                        // "My.Api" in environment "Staging" gives "applogs-my-api-staging-" plus
                        // the UTC year and month, and that month stays fixed for the logger's
                        // lifetime. The index template is auto-registered with 2 shards and 1
                        // replica.
                        configuration.WriteTo.Elasticsearch(new ElasticsearchSinkOptions(new Uri(elasticUri ?? ""))
                        {
                            IndexFormat = $"applogs-{applicationName?.ToLower().Replace(".", "-")}-{context.HostingEnvironment.EnvironmentName?.ToLower().Replace(".", "-")}-{DateTime.UtcNow:yyyy-MM}",
                            AutoRegisterTemplate = true,
                            NumberOfShards = 2,
                            NumberOfReplicas = 1,
                        });
                        break;

                    // Unlisted values, including 3, add no storage sink, so events reach only the
                    // Development Debug and Console sinks, or no sink outside Development.
                    default:
                        break;
                }

                // These properties are added to every event for all sinks; Application holds the
                // ServiceName-or-ApplicationName chosen above.
                configuration.Enrich.WithProperty("Environment", context.HostingEnvironment.EnvironmentName)
                    .Enrich.WithProperty("Application", applicationName);
            }
        };

    /// <summary>
    /// Same setup as Configure for an (IServiceProvider, LoggerConfiguration) callback; the host
    /// context is resolved from the container instead of being passed in.
    /// </summary>
    public static Action<IServiceProvider, LoggerConfiguration> ConfigureLog =>
        (serviceProvider, configuration) =>
        {
            // GetRequiredService throws InvalidOperationException when no HostBuilderContext is
            // registered, so this delegate needs one in the container.
            var context = serviceProvider.GetRequiredService<HostBuilderContext>();
            var logConfig = context.Configuration.GetSection("LogConfig").Get<LogConfig>() ?? new LogConfig();
            var applicationName = logConfig?.ServiceName ?? context.HostingEnvironment.ApplicationName;

            configuration
                    .MinimumLevel.Information()
                    .MinimumLevel.Override("Microsoft", logConfig?.LogEventLevel  ?? LogEventLevel.Warning)
                    .MinimumLevel.Override("System", LogEventLevel.Error)
                    .Enrich.FromLogContext()
                    .Enrich.WithMachineName()
                    .Enrich.WithThreadId();

            if (context.HostingEnvironment.IsDevelopment())
            {
                configuration = configuration.WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                   .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            }

            if (logConfig != null)
            {
                // Same ordering as in Configure: the switch set after Information becomes the
                // default minimum level.
                var levelSwitch = new Serilog.Core.LoggingLevelSwitch(logConfig.LogEventLevel);
                configuration = configuration.MinimumLevel.ControlledBy(levelSwitch);
                LogStorageLocation storageLocation = logConfig?.Location ?? LogStorageLocation.File;
                switch (storageLocation.Value)
                {

                    case 0:
                        // String concatenation turns a null LogFilePath into an empty string, so
                        // the path then becomes "//log.txt".
                        configuration.WriteTo.File("/" + logConfig?.LogFilePath + "/log.txt",
                               rollingInterval: RollingInterval.Day,
                               outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                               retainedFileCountLimit: 31,
                               fileSizeLimitBytes: 1_073_741_824);
                        break;

                    case 1:
                        NullArgumentException.ThrowIfNullOrEmpty(logConfig?.SeqConfiguration?.ServerUrl, "SeqConfiguration.ServerUrl");
                        configuration.WriteTo.Seq(serverUrl: logConfig?.SeqConfiguration?.ServerUrl ?? "");
                        break;

                    case 2:
                        // Falls back to an empty RabbitMQConfig, so the checks below always run on
                        // a non-null object even when the sub-section is absent.
                        var rabbitMqConfiguration = logConfig?.RabbitMQConfig ?? new RabbitMQConfig();
                        NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.UserName, "UserName");
                        NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.Password, "Password");
                        NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.HostName, "HostName");
                        NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.QueueName, "QueueName");
                        // Same argument list as the RabbitMQ branch in Configure.
                        configuration = configuration.WriteTo.RabbitMQ(
                            new[] { rabbitMqConfiguration.HostName },
                            rabbitMqConfiguration.UserName,
                            rabbitMqConfiguration.Password,
                            rabbitMqConfiguration.QueueName,
                            null,
                            RabbitMQDeliveryMode.NonDurable,
                            null,
                            rabbitMqConfiguration.Port,
                            rabbitMqConfiguration.VirtualHost,
                            null,
                            0,
                            rabbitMqConfiguration.SslEnabled,
                            rabbitMqConfiguration.ServerName,
                            SslProtocols.None,
                            SslPolicyErrors.None,
                            true,
                            50,
                            default,
                            null,
                            new JsonFormatter(),
                            false,
                            64,
                            LogEventLevel.Verbose,
                            EmitEventFailureHandling.WriteToSelfLog,
                            null);
                        break;

                    case 4:
                        string? elasticUri = logConfig?.ElasticConfiguration.Uri;
                        NullArgumentException.ThrowIfNullOrEmpty(elasticUri, "elasticUri");

                        // Same index naming as in Configure; the year and month are fixed when
                        // this delegate runs.
                        configuration.WriteTo.Elasticsearch(new ElasticsearchSinkOptions(new Uri(elasticUri ?? ""))
                        {
                            IndexFormat = $"applogs-{applicationName?.ToLower().Replace(".", "-")}-{context.HostingEnvironment.EnvironmentName?.ToLower().Replace(".", "-")}-{DateTime.UtcNow:yyyy-MM}",
                            AutoRegisterTemplate = true,
                            NumberOfShards = 2,
                            NumberOfReplicas = 1,
                        });
                        break;

                    default:
                        break;
                }

                configuration.Enrich.WithProperty("Environment", context.HostingEnvironment.EnvironmentName)
                    .Enrich.WithProperty("Application", applicationName);
            }
        };

    /// <summary>
    /// Load Serilog on the web host builder
    /// </summary>
    public static Serilog.Core.Logger AddCalravexLogging(this IHostApplicationBuilder context, IConfiguration configuration)
    {
        // LogConfig is read from the configuration argument rather than from the builder, so the
        // caller chooses the configuration source.
        var logConfig = configuration.GetSection("LogConfig").Get<LogConfig>() ?? new LogConfig();
        var applicationName = logConfig?.ServiceName ?? context.Environment.ApplicationName;

        // A standalone LoggerConfiguration that receives the same level, enricher and sink choices
        // as the two delegates above.
        var loggerConfiguration = new LoggerConfiguration();
        loggerConfiguration
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", logConfig?.LogEventLevel ?? LogEventLevel.Warning)
                .MinimumLevel.Override("System", LogEventLevel.Error)
                .Enrich.FromLogContext()
                .Enrich.WithMachineName()
                .Enrich.WithThreadId();

        if (context.Environment.IsDevelopment())
        {
            loggerConfiguration = loggerConfiguration.WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
               .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
        }

        if (logConfig != null)
        {
            var levelSwitch = new Serilog.Core.LoggingLevelSwitch(logConfig.LogEventLevel);
            loggerConfiguration = loggerConfiguration.MinimumLevel.ControlledBy(levelSwitch);
            LogStorageLocation storageLocation = logConfig?.Location ?? LogStorageLocation.File;
            // Dispatches on Location's numeric Value exactly as the delegates do; unlisted values
            // add no storage sink.
            switch (storageLocation.Value)
            {
                case 0:
                    loggerConfiguration.WriteTo.File("/" + logConfig?.LogFilePath + "/log.txt",
                           rollingInterval: RollingInterval.Day,
                           outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                           retainedFileCountLimit: 31,
                           fileSizeLimitBytes: 1_073_741_824);
                    break;

                case 1:
                    NullArgumentException.ThrowIfNullOrEmpty(logConfig?.SeqConfiguration?.ServerUrl, "SeqConfiguration.ServerUrl");
                    loggerConfiguration.WriteTo.Seq(serverUrl: logConfig?.SeqConfiguration?.ServerUrl ?? "");
                    break;

                case 2:
                    // Empty-object fallback so the required-field checks run even without a
                    // RabbitMQ sub-section.
                    var rabbitMqConfiguration = logConfig?.RabbitMQConfig ?? new RabbitMQConfig();
                    NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.UserName, "UserName");
                    NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.Password, "Password");
                    NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.HostName, "HostName");
                    NullArgumentException.ThrowIfNullOrEmpty(rabbitMqConfiguration.QueueName, "QueueName");
                    loggerConfiguration = loggerConfiguration.WriteTo.RabbitMQ(
                        new[] { rabbitMqConfiguration.HostName },
                        rabbitMqConfiguration.UserName,
                        rabbitMqConfiguration.Password,
                        rabbitMqConfiguration.QueueName,
                        null,
                        RabbitMQDeliveryMode.NonDurable,
                        null,
                        rabbitMqConfiguration.Port,
                        rabbitMqConfiguration.VirtualHost,
                        null,
                        0,
                        rabbitMqConfiguration.SslEnabled,
                        rabbitMqConfiguration.ServerName,
                        SslProtocols.None,
                        SslPolicyErrors.None,
                        true,
                        50,
                        default,
                        null,
                        new JsonFormatter(),
                        false,
                        64,
                        LogEventLevel.Verbose,
                        EmitEventFailureHandling.WriteToSelfLog,
                        null);
                    break;

                case 4:

                    string? elasticUri = logConfig?.ElasticConfiguration.Uri;
                    NullArgumentException.ThrowIfNullOrEmpty(elasticUri, "elasticUri");

                    // The index name is built from context.Environment here, but in the same form
                    // as the delegates.
                    loggerConfiguration.WriteTo.Elasticsearch(new ElasticsearchSinkOptions(new Uri(elasticUri ?? ""))
                    {
                        IndexFormat = $"applogs-{applicationName?.ToLower().Replace(".", "-")}-{context.Environment.EnvironmentName?.ToLower().Replace(".", "-")}-{DateTime.UtcNow:yyyy-MM}",
                        AutoRegisterTemplate = true,
                        NumberOfShards = 2,
                        NumberOfReplicas = 1,
                    });
                    break;

                default:
                    break;
            }

            loggerConfiguration.Enrich.WithProperty("Environment", context.Environment.EnvironmentName)
                 .Enrich.WithProperty("Application", applicationName);
        }

        // CreateLogger freezes the pipeline and returns the Logger to the caller, which owns it;
        // this method registers it nowhere, and disposing the logger flushes buffered sinks.
        return loggerConfiguration
            .CreateLogger();
    }

    /// <summary>
    /// Routes Microsoft.Extensions.Logging output through OpenTelemetry, using the LogConfig passed
    /// in for the service name and exporters.
    /// </summary>
    public static ILoggingBuilder AddCustomOpenTelemetryLogging(this ILoggingBuilder loggingBuilder, IConfiguration configuration,
        IHostEnvironment environment, LogConfig logConfig)
    {
        // ServiceName takes priority over ApplicationName and becomes the service.name resource
        // attribute on every log record.
        string serviceName = logConfig.ServiceName ?? environment.ApplicationName;
        // ClearProviders removes every provider registered before this call, such as the default
        // console provider, so logs leave only through the OpenTelemetry exporters added below.
        loggingBuilder.ClearProviders();
        loggingBuilder.AddOpenTelemetry(loggingOptions =>
        {
            // The resource tags each record with the service name and a deployment.environment
            // attribute holding EnvironmentName.
            loggingOptions.SetResourceBuilder(ResourceBuilder.CreateDefault()
                .AddService(serviceName)
                .AddAttributes(new Dictionary<string, object>
                {
                    ["deployment.environment"] = environment.EnvironmentName,
                }));

            // Exported records carry the rendered message text and any active logger scopes.
            loggingOptions.IncludeFormattedMessage = true;
            loggingOptions.IncludeScopes = true;

            // With no OtlpExporters list, only the console exporter below is added.
            if (logConfig.OtlpExporters != null)
            {
                var exporters = logConfig.OtlpExporters;
                // With a Seq ServerUrl, endpoints ending in /ingest/otlp/v1/metrics are dropped
                // (case-insensitive). A list of a …/v1/logs and a …/v1/metrics endpoint then
                // exports logs only to the first. Without a Seq ServerUrl, every entry is used.
                if (!string.IsNullOrEmpty(logConfig.SeqConfiguration?.ServerUrl))
                {
                    exporters = logConfig.OtlpExporters.Where(x => !x.Endpoint.EndsWith("/ingest/otlp/v1/metrics", StringComparison.OrdinalIgnoreCase)).ToList();
                }
                
                // Each iteration captures its own exporter variable, so every AddOtlpExporter
                // callback reads its own endpoint and headers.
                foreach (var exporter in exporters)
                {
                    loggingOptions.AddOtlpExporter(otlp =>
                    {
                        // new Uri throws UriFormatException for a malformed or relative Endpoint;
                        // Headers is applied only when it is not blank.
                        otlp.Endpoint = new Uri(exporter.Endpoint);
                        otlp.Protocol = exporter.Protocol;
                        if (!string.IsNullOrWhiteSpace(exporter.Headers))
                        {
                            otlp.Headers = exporter.Headers;
                        }
                    });
                }
            }

            // Exporters...
            loggingOptions.AddConsoleExporter();
        });
        // Returns the same builder so calls can be chained.
        return loggingBuilder;
    } 

    /// <summary>
    /// Registers tracing and metrics only when at least one OTLP exporter is configured; otherwise
    /// the builder comes back with only AddOpenTelemetry applied.
    /// </summary>
    public static OpenTelemetryBuilder AddTracing(this IServiceCollection services,IHostApplicationBuilder context, 
        IConfiguration configuration, LogConfig logConfig)
    {
        var applicationName = logConfig.ServiceName ?? context.Environment.ApplicationName;
        var otelBuilder = services.AddOpenTelemetry();
        // ?.Count > 0 evaluates to false for a null list, so a missing list skips the whole block.
        if (logConfig.OtlpExporters?.Count > 0)
        {
            otelBuilder.ConfigureResource(resource => resource.AddService(applicationName));

            otelBuilder.WithTracing(tracing =>
            {
                // Captures spans from ASP.NET Core, HttpClient, Redis, the Elasticsearch client
                // and EF Core, and marks a span as errored when an exception is thrown. EF Core
                // SQL text is recorded, and Redis statements are recorded verbosely and flushed
                // every 2 seconds.
                tracing.SetErrorStatusOnException()
                .AddAspNetCoreInstrumentation()
                .AddHttpClientInstrumentation()
                .AddRedisInstrumentation(options =>
                {
                    options.SetVerboseDatabaseStatements = true;
                    options.FlushInterval = TimeSpan.FromSeconds(2);

                })
               .AddElasticsearchClientInstrumentation()
                .AddEntityFrameworkCoreInstrumentation(ef => ef.SetDbStatementForText = true);

                // Traces go to every configured exporter with no suffix filtering, unlike the
                // metrics selection below.
                foreach (var exporter in logConfig.OtlpExporters)
                {
                    tracing.AddOtlpExporter(options =>
                    {
                        options.Endpoint = new Uri(exporter.Endpoint);
                        options.Protocol = exporter.Protocol;
                        // Headers are copied only when non-empty, leaving the exporter's default
                        // headers otherwise.
                        if (!string.IsNullOrEmpty(exporter?.Headers))
                        {
                            options.Headers = exporter?.Headers;
                        }
                        if (options.Protocol == OtlpExportProtocol.Grpc)
                        {
                            options.Endpoint = new Uri(exporter.Endpoint);
                        }
                    });
                }
            });

            otelBuilder.WithMetrics(metrics =>
            {
                // The meter named after the application makes instruments created under that name
                // exportable, alongside ASP.NET Core, HttpClient and .NET runtime metrics.
                metrics.AddMeter(applicationName)
                      .AddAspNetCoreInstrumentation()
                      .AddHttpClientInstrumentation()
                      .AddRuntimeInstrumentation();

                // Without a Seq ServerUrl no metrics exporter is added. With one, endpoints ending
                // in /ingest/otlp/v1/traces or /logs are removed, and when HasMetrics is false so
                // are those ending in /v1/metrics. For […/v1/traces, …/v1/metrics, a collector],
                // HasMetrics true keeps …/v1/metrics and the collector; false keeps only the
                // collector.
                var exporters = !string.IsNullOrEmpty(logConfig.SeqConfiguration?.ServerUrl) ?
                    logConfig.SeqConfiguration.HasMetrics ?
                        logConfig.OtlpExporters.Where(x => !x.Endpoint.EndsWith("/ingest/otlp/v1/traces", StringComparison.OrdinalIgnoreCase) &&
                                                    !x.Endpoint.EndsWith("/ingest/otlp/v1/logs", StringComparison.OrdinalIgnoreCase)).ToList() :
                        logConfig.OtlpExporters.Where(x => !x.Endpoint.EndsWith("/ingest/otlp/v1/traces", StringComparison.OrdinalIgnoreCase) &&
                                                    !x.Endpoint.EndsWith("/ingest/otlp/v1/logs", StringComparison.OrdinalIgnoreCase) &&
                                                    !x.Endpoint.EndsWith("/ingest/otlp/v1/metrics", StringComparison.OrdinalIgnoreCase)).ToList() :
                    new List<OtlpExporter>();
                // Each selected endpoint becomes its own OTLP metrics exporter, with Headers
                // applied only when not blank.
                foreach (var exporter in exporters)
                {
                    // Exporters...
                    metrics.AddOtlpExporter(options =>
                    {
                        options.Endpoint = new Uri(exporter.Endpoint);
                        options.Protocol = exporter.Protocol;
                        if (!string.IsNullOrWhiteSpace(exporter.Headers))
                        {
                            options.Headers = exporter.Headers;
                        }

                    });
                }
            });
        }
        // The builder is returned whether or not anything was configured on it.
        return otelBuilder;
    }

    /// <summary>
    /// Seq-centred variant that reads LogConfig itself and configures OpenTelemetry only when
    /// Location has Seq's Value; any other location returns the builder unconfigured.
    /// </summary>
    public static OpenTelemetryBuilder AddTracing(this IServiceCollection services, IHostApplicationBuilder context,
        IConfiguration configuration)
    {
        var logConfig = configuration.GetSection("LogConfig").Get<LogConfig>() ?? new LogConfig();
        var applicationName = logConfig?.ServiceName ?? context.Environment.ApplicationName;
        var otelBuilder = services.AddOpenTelemetry();

        LogStorageLocation storageLocation = logConfig?.Location ?? LogStorageLocation.File;
        // Compares numeric Values rather than instances, matching how the Serilog switch
        // dispatches on Location.
        if (logConfig != null && storageLocation.Value == LogStorageLocation.Seq.Value)
        {
            otelBuilder.ConfigureResource(resource => resource.AddService(applicationName));

            // Metrics are registered only when SeqConfiguration.HasMetrics is true; every
            // OtlpExporters entry then receives metrics, with no suffix filtering.
            if (logConfig.SeqConfiguration?.HasMetrics ?? false)
            {
                // For Metrics
                otelBuilder.WithMetrics(metrics =>
                {
                    metrics.AddAspNetCoreInstrumentation()
                            .AddHttpClientInstrumentation();

                    // Always true here, because HasMetrics above can only be true when
                    // SeqConfiguration is present.
                    if (logConfig?.SeqConfiguration != null)
                    {
                        foreach (var exporter in logConfig.OtlpExporters)
                        {
                            // Exporters...
                            metrics.AddOtlpExporter(options =>
                            {
                                options.Endpoint = new Uri(exporter.Endpoint);
                                options.Protocol = exporter.Protocol;
                                if (!string.IsNullOrEmpty(exporter?.Headers))
                                {
                                    options.Headers = exporter?.Headers;
                                }

                            });
                        }
                    }
                });
            }

            otelBuilder.WithTracing(tracing =>
            {
                // Same span sources as the other overload except Redis and the Elasticsearch
                // client.
                tracing.SetErrorStatusOnException()
                .AddAspNetCoreInstrumentation()
                .AddHttpClientInstrumentation()
                .AddEntityFrameworkCoreInstrumentation(ef => ef.SetDbStatementForText = true);
                // A fixed Seq exporter is added first. ServerUrl is concatenated with
                // /ingest/otlp/v1/traces, so a base B becomes B/ingest/otlp/v1/traces, and a
                // trailing slash on B is kept, giving //. Spans are sent as HTTP protobuf.
                tracing.AddOtlpExporter(options =>
                {
                    options.Endpoint = new Uri(logConfig.SeqConfiguration?.ServerUrl + "/ingest/otlp/v1/traces");
                    options.Protocol = OtlpExportProtocol.HttpProtobuf;
                    // The API key is sent as the X-Seq-ApiKey header; with no key, no header is
                    // set.
                    if (!string.IsNullOrEmpty(logConfig.SeqConfiguration?.ApiKey))
                    {
                        options.Headers = "X-Seq-ApiKey=" + logConfig.SeqConfiguration?.ApiKey;
                    }
                });

                // When SeqConfiguration exists, each OtlpExporters entry becomes a further trace
                // exporter alongside the Seq one, so spans are exported to all of them.
                if (logConfig?.SeqConfiguration != null)
                {
                    foreach (var exporter in logConfig.OtlpExporters)
                    {
                        tracing.AddOtlpExporter(options =>
                        {
                            options.Endpoint = new Uri(exporter.Endpoint);
                            options.Protocol = exporter.Protocol;
                            if (!string.IsNullOrEmpty(exporter?.Headers))
                            {
                                options.Headers = exporter?.Headers;
                            }
                        });
                    }
                }
                                  
            });
        }
        // Returns the builder so further OpenTelemetry setup can be chained by the caller.
        return otelBuilder;
    }
}
