/// <summary>
/// Connection settings for a RabbitMQ broker; Port defaults to 5671, AMQP's standard TLS port.
/// </summary>
public class RabbitMQConfig
{
    public string HostName { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string VirtualHost { get; set; } = "/";
    public bool SslEnabled { get; set; }
    public int Port { get; set; } = 5671;
    public string ServerName { get; set; }
    public string QueueName { get; set; }
}
