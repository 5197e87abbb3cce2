/*
 * Chooses which configured OTLP exporters a signal type (logs, traces or metrics) should receive.
 * Exporters are told apart only by the Seq ingest path their endpoint ends with, so endpoints
 * without such a suffix pass every filter. The OpenTelemetry setup methods call this once per
 * signal and hand the result to AddOtlpExporters.
 */
namespace Logging.Library.Extensions
{
    public static class LogConfigHelper
    {
        public static List<OtlpExporter> GetExportersForType(string type, LogConfig config)
        {
            // A null or empty list yields a fresh empty list, which makes the caller register a
            // default exporter.
            if (config.OtlpExporters == null || config.OtlpExporters.Count == 0)
                return new List<OtlpExporter>();

            var baseExporters = config.OtlpExporters;

            // Eğer hiçbir özel endpoint tanımlanmamışsa, tüm tiplerde varsayılan exporter'ı kullan
            var hasSpecificPaths = !string.IsNullOrEmpty(config.SeqConfiguration?.ServerUrl);

            // Here and in the default branch the config's own list is returned rather than a copy,
            // so changes to the result alter LogConfig.OtlpExporters.
            if (!hasSpecificPaths)
                return baseExporters;

            // Matching ignores case, so "Logs" and "LOGS" behave alike; a null type throws before
            // any case is tried.
            switch (type.ToLowerInvariant())
            {
                case "metrics":
                    // Example with endpoints ending in v1/logs, v1/traces and v1/metrics:
                    // HasMetrics true leaves only the v1/metrics one; false removes all three,
                    // leaving only non-Seq endpoints or an empty list that triggers the default
                    // exporter.
                    return config.SeqConfiguration.HasMetrics
                        ? baseExporters.Where(x => !x.Endpoint.EndsWith("/ingest/otlp/v1/traces", StringComparison.OrdinalIgnoreCase) &&
                                                    !x.Endpoint.EndsWith("/ingest/otlp/v1/logs", StringComparison.OrdinalIgnoreCase)).ToList()
                        : baseExporters
                            .Where(x => !x.Endpoint.EndsWith("/ingest/otlp/v1/metrics", StringComparison.OrdinalIgnoreCase)
                            && !x.Endpoint.EndsWith("/ingest/otlp/v1/traces", StringComparison.OrdinalIgnoreCase)
                            && !x.Endpoint.EndsWith("/ingest/otlp/v1/logs", StringComparison.OrdinalIgnoreCase))
                            .ToList();
                // Only the metrics and traces paths are removed, so the v1/logs endpoint and any
                // non-Seq endpoint stay.
                case "logs":
                    return baseExporters
                        .Where(x => !x.Endpoint.EndsWith("/ingest/otlp/v1/metrics", StringComparison.OrdinalIgnoreCase) &&
                                    !x.Endpoint.EndsWith("/ingest/otlp/v1/traces", StringComparison.OrdinalIgnoreCase)).ToList();
                case "traces":
                    return baseExporters
                        .Where(x => !x.Endpoint.EndsWith("/ingest/otlp/v1/metrics", StringComparison.OrdinalIgnoreCase) &&
                                    !x.Endpoint.EndsWith("/ingest/otlp/v1/logs", StringComparison.OrdinalIgnoreCase)).ToList();
                default:
                    return baseExporters; // fallback
            }
        }
    }
}
