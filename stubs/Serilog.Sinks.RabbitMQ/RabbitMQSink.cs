// Stand-in for the Serilog.Sinks.RabbitMQ package, which the NuGet registry here does not serve:
// the one WriteTo.RabbitMQ overload that SeriLogger calls and RabbitMQDeliveryMode. It publishes
// each event, rendered by the given formatter, through RabbitMQ.Client in batches.
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using RabbitMQ.Client;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.Elasticsearch;
using Serilog.Sinks.RabbitMQ;

namespace Serilog
{
    public static class LoggerConfigurationRabbitMQExtensions
    {
        public static LoggerConfiguration RabbitMQ(this LoggerSinkConfiguration loggerSinkConfiguration,
            string[] hostnames, string username, string password, string exchange, string? exchangeType,
            RabbitMQDeliveryMode deliveryMode, string? routingKey, int port, string vHost, string? clientProvidedName,
            ushort heartbeat, bool sslEnabled, string? sslServerName, SslProtocols sslProtocols,
            SslPolicyErrors sslAcceptablePolicyErrors, bool sslCheckCertificateRevocation, int batchPostingLimit,
            TimeSpan period, int? queueLimit, ITextFormatter formatter, bool autoCreateExchange, int maxChannels,
            LogEventLevel restrictedToMinimumLevel, EmitEventFailureHandling emitEventFailure,
            Action<LoggerSinkConfiguration>? failureSinkConfiguration)
        {
            var factory = new ConnectionFactory
            {
                UserName = username,
                Password = password,
                Port = port,
                VirtualHost = vHost,
                ClientProvidedName = clientProvidedName,
                RequestedChannelMax = (ushort)maxChannels,
                Ssl = new SslOption
                {
                    Enabled = sslEnabled,
                    ServerName = sslServerName ?? "",
                    Version = sslProtocols,
                    AcceptablePolicyErrors = sslAcceptablePolicyErrors,
                    CheckCertificateRevocation = sslCheckCertificateRevocation,
                },
            };
            // A heartbeat of 0 keeps the client's default.
            if (heartbeat > 0)
                factory.RequestedHeartbeat = TimeSpan.FromMilliseconds(heartbeat);

            var failureSink = failureSinkConfiguration == null ? null : LoggerSinkConfiguration.CreateSink(failureSinkConfiguration);
            var sink = new RabbitMQSink(factory, hostnames, exchange, exchangeType ?? ExchangeType.Fanout, routingKey ?? "",
                deliveryMode, formatter, autoCreateExchange, emitEventFailure, failureSink);
            var batching = new BatchingOptions
            {
                BatchSizeLimit = batchPostingLimit,
                BufferingTimeLimit = period > TimeSpan.Zero ? period : TimeSpan.FromSeconds(2),
                QueueLimit = queueLimit,
            };
            return loggerSinkConfiguration.Sink(sink, batching, restrictedToMinimumLevel);
        }
    }
}

namespace Serilog.Sinks.RabbitMQ
{
    public enum RabbitMQDeliveryMode : byte
    {
        NonDurable = 1,
        Durable = 2,
    }

    sealed class RabbitMQSink(ConnectionFactory factory, string[] hostnames, string exchange, string exchangeType,
        string routingKey, RabbitMQDeliveryMode deliveryMode, ITextFormatter formatter, bool autoCreateExchange,
        EmitEventFailureHandling failureHandling, ILogEventSink? failureSink) : IBatchedLogEventSink, IDisposable
    {
        IConnection? _connection;
        IChannel? _channel;

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            try
            {
                var channel = _channel ??= await OpenChannelAsync();
                var properties = new BasicProperties { DeliveryMode = (DeliveryModes)deliveryMode };
                foreach (var logEvent in batch)
                {
                    var text = new StringWriter();
                    formatter.Format(logEvent, text);
                    await channel.BasicPublishAsync(exchange, routingKey, false, properties, Encoding.UTF8.GetBytes(text.ToString()));
                }
            }
            catch (Exception ex)
            {
                // The next batch opens a new connection.
                Dispose();
                if (failureHandling.HasFlag(EmitEventFailureHandling.WriteToSelfLog))
                    SelfLog.WriteLine("Unable to publish {0} events to RabbitMQ exchange {1}: {2}", batch.Count, exchange, ex);
                if (failureHandling.HasFlag(EmitEventFailureHandling.WriteToFailureSink) && failureSink != null)
                    foreach (var logEvent in batch)
                        failureSink.Emit(logEvent);
                if (failureHandling.HasFlag(EmitEventFailureHandling.ThrowException))
                    throw;
            }
        }

        async Task<IChannel> OpenChannelAsync()
        {
            _connection = await factory.CreateConnectionAsync(hostnames);
            var channel = await _connection.CreateChannelAsync();
            if (autoCreateExchange)
                await channel.ExchangeDeclareAsync(exchange, exchangeType, durable: true);
            return channel;
        }

        public void Dispose()
        {
            _channel?.Dispose();
            _connection?.Dispose();
            _channel = null;
            _connection = null;
        }
    }
}
