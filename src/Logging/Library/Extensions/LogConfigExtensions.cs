using OpenTelemetry.Exporter;

namespace Logging.Library.Extensions
{
    public static class LogConfigExtensions
    {
        public static void AddSeqOtlpExporterIfConfigured(this LogConfig config, string endpoint)
        {
            var seq = config.SeqConfiguration;
            // A null, empty or whitespace ServerUrl adds nothing, so OtlpExporters keeps whatever
            // it held before.
            if (seq != null && !string.IsNullOrWhiteSpace(seq.ServerUrl))
            {
                var exporter = new OtlpExporter
                {
                    Endpoint = seq.ServerUrl.TrimEnd('/') + "/ingest/otlp/v1/" + endpoint,
                    Protocol = OtlpExportProtocol.HttpProtobuf,
                };

                if (!string.IsNullOrWhiteSpace(seq.ApiKey))
                {
                    // Sent as an OTLP header string in key=value form.
                    exporter.Headers = $"X-Seq-ApiKey={seq.ApiKey}";
                }

                // Repeated calls with the same endpoint add duplicate exporters, so each signal is
                // sent once for each copy.
                config.OtlpExporters.Add(exporter);
            }
        }
    }
}
