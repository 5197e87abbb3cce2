/// <summary>
/// Settings for Elastic; a non-null Uri adds a gRPC OTLP log exporter.
/// </summary>
public class ElasticConfiguration
{
    public string Uri { get; set; }
    public string ApiKey { get; set; }
    public string DefaultIndex { get; set; }
}
