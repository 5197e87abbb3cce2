/// <summary>
/// Seq server settings; ServerUrl drives exporter filtering, and HasMetrics admits metrics.
/// </summary>
public class SeqConfiguration
{
    public string ServerUrl { get; set; } = "http://seqlog.obmeno.com";
    public string ApiKey { get; set; }
    public bool HasMetrics { get; set; }
}
