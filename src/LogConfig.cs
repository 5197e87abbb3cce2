/*
 * Holds the settings that the logging and OpenTelemetry setup methods read. The constructor
 * creates the Seq, RabbitMQ and Elastic sections, so they start non-null unless a caller replaces
 * them.
 */
using Logging.Library.Enums;
using Serilog.Events;
public class LogConfig
{
    public LogConfig()
    {
        SeqConfiguration = new SeqConfiguration();
        RabbitMQConfig = new RabbitMQConfig();
        ElasticConfiguration = new ElasticConfiguration();
    }

    public LogStorageLocation Location { get; set; } = LogStorageLocation.Seq;
    public LogEventLevel LogEventLevel { get; set; } = LogEventLevel.Information;
    public string LogFilePath { get; set; } = "/logs";
    /// <summary>
    /// No default, so that each method falls back to the host's application name when this is null.
    /// </summary>
    public string ServiceName { get; set; }
    public bool EnableConsoleLogging { get; set; } = true;
    /// <summary>
    /// Starts empty and AddSeqOtlpExporterIfConfigured appends to it. A list that stays empty makes
    /// each signal register one OTLP exporter with library defaults.
    /// </summary>
    public List<OtlpExporter> OtlpExporters { get; set; } = new();

    /// <summary>
    /// The default ServerUrl is non-blank, so GetExportersForType filters by Seq path unless a
    /// caller clears it.
    /// </summary>
    public SeqConfiguration SeqConfiguration { get; set; }
    public string SqlServerConnectionString { get; set; }
    public string PostgressSqlConnectionString { get; set; }
    public RabbitMQConfig RabbitMQConfig { get; set; }
    public ElasticConfiguration ElasticConfiguration { get; set; }
    public string ZipkinEndpoint { get; set; }
}
