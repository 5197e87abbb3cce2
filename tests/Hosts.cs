using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog.Core;
using Serilog.Events;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Hosts as an app builds them, from in-memory settings, and a sink that keeps Serilog's events.</summary>
static class Hosts
{
    public const string AppName = "TestHost";

    public static IHostBuilder Generic(Dictionary<string, string> settings) => new HostBuilder()
        .UseEnvironment("Testing")
        .ConfigureHostConfiguration(c => c.AddInMemoryCollection([new(HostDefaults.ApplicationKey, AppName)]))
        .ConfigureAppConfiguration(c => c.AddInMemoryCollection(Defaults).AddInMemoryCollection(settings));

    /// <summary>The library's default Seq URL names an outside host; tests point it at this machine.</summary>
    static readonly Dictionary<string, string> Defaults = new() { ["LogConfig:SeqConfiguration:ServerUrl"] = "http://127.0.0.1:5341" };
}

sealed class CaptureSink : ILogEventSink
{
    public List<LogEvent> Events { get; } = [];
    public void Emit(LogEvent logEvent) => Events.Add(logEvent);
}
