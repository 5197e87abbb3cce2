/*
 * Describes one OTLP target: an endpoint URL, a protocol that defaults to HTTP/protobuf, and a
 * header string passed through verbatim.
 */
using OpenTelemetry.Exporter;

public class OtlpExporter
{
    public string Endpoint { get; set; } = "http://seqlog.obmeno.com/ingest/otlp/v1/traces";
    public OtlpExportProtocol Protocol { get; set; } = OtlpExportProtocol.HttpProtobuf;
    public string ApiKey { get; set; }
    public string Headers { get; set; } = "";
}
