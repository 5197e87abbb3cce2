using Logging.Library.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

public class SeriLoggerTests
{
    static readonly CaptureSink Capture = new();

    static void LogThroughConfigure(Dictionary<string, string> settings, string message)
    {
        using var host = Hosts.Generic(settings)
            .UseSerilog((context, configuration) =>
            {
                SeriLogger.Configure(context, configuration);
                configuration.WriteTo.Sink(Capture);
            })
            .Build();
        host.Services.GetRequiredService<ILogger<SeriLoggerTests>>().LogInformation(message);
    }

    [Fact]
    public void FileLocation_WritesTheEventUnderLogFilePath_WithApplicationAndEnvironment()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;

        LogThroughConfigure(new() { ["LogConfig:Location"] = "0", ["LogConfig:LogFilePath"] = folder, ["LogConfig:ServiceName"] = "FileApp" }, "written to a file");

        Assert.Contains("[INF] written to a file", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "log*.txt"))));
        var logged = Capture.Events.Last();
        Assert.Equal("\"FileApp\"", logged.Properties["Application"].ToString());
        Assert.Equal("\"Testing\"", logged.Properties["Environment"].ToString());
    }
}
