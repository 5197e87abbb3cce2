/*
 * Builds test hosts, generic or application, from in-memory settings layered over defaults that
 * aim Seq at the local collector. It also starts that collector once, on free loopback ports, and
 * polls its queue of received requests. CaptureSink keeps Serilog events in memory for inspection.
 * Tests run one after another, as the assembly attribute requires, and all of them share one
 * collector and one queue.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog.Core;
using Serilog.Events;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Hosts as an app builds them, from in-memory settings.</summary>
static class Hosts
{
    /// <summary>
    /// Tests expect this name as the Application property and, lowercased, inside the Elasticsearch
    /// index name.
    /// </summary>
    public const string AppName = "TestHost";

    /// <summary>The library's default Seq URL names an outside host; tests point it at the stand-in.</summary>
    static Dictionary<string, string> Defaults => new() { ["LogConfig:SeqConfiguration:ServerUrl"] = StandIn.Url(StandIn.SeqPort) };

    /// <summary>
    /// The test's settings are added after Defaults, so a test key such as an empty Seq ServerUrl
    /// overrides the default, because later in-memory sources win.
    /// </summary>
    public static IHostBuilder Generic(Dictionary<string, string> settings) => new HostBuilder()
        .UseEnvironment("Testing")
        .ConfigureHostConfiguration(c => c.AddInMemoryCollection([new(HostDefaults.ApplicationKey, AppName)]))
        .ConfigureAppConfiguration(c => c.AddInMemoryCollection(Defaults).AddInMemoryCollection(settings));

    public static HostApplicationBuilder Application(Dictionary<string, string> settings)
    {
        // DisableDefaults leaves out appsettings files, environment variables and the command
        // line, so only the in-memory settings below apply.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ApplicationName = AppName, EnvironmentName = "Testing", DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(Defaults).AddInMemoryCollection(settings);
        return builder;
    }
}

/// <summary>The stand-in of stubs/Collector, started once on free ports of 127.0.0.1.</summary>
static class StandIn
{
    /// <summary>
    /// Static fields are set in order before the static constructor runs, so all four ports are
    /// known when the collector starts on the first use of StandIn.
    /// </summary>
    public static readonly int SeqPort = FreePort(), ElasticPort = FreePort(), GrpcPort = FreePort(), ZipkinPort = FreePort();

    static StandIn() => Collector.Start(SeqPort, ElasticPort, GrpcPort, ZipkinPort);

    public static string Url(int port) => $"http://127.0.0.1:{port}";

    /// <summary>Waits for a request whose kind and path start with what, holding content.</summary>
    public static Request WaitFor(string what, string content)
    {
        // Polls up to 100 times, sleeping 100 ms after each miss, so about 10 seconds. It matches
        // on "Kind Path", for example "OTLP traces /v1/traces", and searches every request
        // received since start, so tests use distinct content.
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
            if (Collector.Received.FirstOrDefault(r => $"{r.Kind} {r.Path}".StartsWith(what) && r.Content.Contains(content)) is { } request)
                return request;
        throw new TimeoutException($"No {what} with \"{content}\" arrived at the stand-in");
    }

    static int FreePort()
    {
        // Port 0 lets the operating system choose a free port, which is read and then released for
        // the collector.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Collects events in a list so tests can read the properties Serilog attached to them.
/// </summary>
sealed class CaptureSink : ILogEventSink
{
    public List<LogEvent> Events { get; } = [];
    public void Emit(LogEvent logEvent) => Events.Add(logEvent);
}
