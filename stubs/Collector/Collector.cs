// Stand-in for Seq, Elasticsearch, an OpenTelemetry collector and Zipkin, which can't be had here. It
// listens on 127.0.0.1 only, takes what this library's packages send, answers each as its client
// expects, prints one line a request and keeps the requests in Received.
// Usage: dotnet run --project stubs/Collector [seqAndOtlpHttpPort=5341] [elasticPort=9200] [otlpGrpcPort=4317] [zipkinPort=9411]
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Server.Kestrel.Core;

public record Request(string Kind, string Path, IReadOnlyDictionary<string, string> Headers, string Content);

public static class Collector
{
    public static ConcurrentQueue<Request> Received { get; } = new();

    public static void Main(string[] args)
    {
        var ports = new[] { 5341, 9200, 4317, 9411 }.Select((port, i) => i < args.Length ? int.Parse(args[i]) : port).ToArray();
        Start(ports[0], ports[1], ports[2], ports[3]).WaitForShutdown();
    }

    public static WebApplication Start(int seqPort, int elasticPort, int grpcPort, int zipkinPort)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var port in new[] { seqPort, elasticPort, zipkinPort })
                kestrel.Listen(IPAddress.Loopback, port);
            // OTLP over gRPC: HTTP/2 without TLS.
            kestrel.Listen(IPAddress.Loopback, grpcPort, listen => listen.Protocols = HttpProtocols.Http2);
        });
        var app = builder.Build();
        app.Run(context => Take(context, elasticPort));
        app.Start();
        return app;
    }

    static async Task Take(HttpContext context, int elasticPort)
    {
        var request = context.Request;
        var response = context.Response;
        var body = new MemoryStream();
        await request.Body.CopyToAsync(body);
        var bytes = body.ToArray();
        var path = request.Path.Value ?? "/";
        var contentType = request.ContentType ?? "";
        var text = contentType.Contains("protobuf") || contentType.Contains("grpc")
            ? $"{bytes.Length} bytes: " + string.Join(" | ", Regex.Matches(Encoding.Latin1.GetString(bytes), @"[\x20-\x7E]{4,}").Select(m => m.Value))
            : Encoding.UTF8.GetString(bytes);
        string kind, answer = "";

        if (context.Connection.LocalPort == elasticPort)
        {
            // The Elasticsearch client accepts a server only with this header.
            response.Headers["X-elastic-product"] = "Elasticsearch";
            response.ContentType = "application/json";
            if (path.EndsWith("/_bulk"))
            {
                var indices = Regex.Matches(text, "\"_index\":\"([^\"]+)\"").Select(m => m.Groups[1].Value).Distinct();
                kind = "Elasticsearch bulk into " + string.Join(", ", indices);
                // This stub acknowledges every bulk request with errors false and an empty items
                // list and stores nothing, while a real Elasticsearch server returns one result
                // item for each action in the bulk body.
                answer = "{\"took\":1,\"errors\":false,\"items\":[]}";
            }
            else if (path == "/")
            {
                kind = "Elasticsearch version check";
                // This stub always reports version 7.17.0, while a real Elasticsearch node reports
                // its own version and cluster name.
                answer = "{\"name\":\"stand-in\",\"cluster_name\":\"stand-in\",\"version\":{\"number\":\"7.17.0\",\"build_flavor\":\"default\"},\"tagline\":\"You Know, for Search\"}";
            }
            else
            {
                kind = "Elasticsearch " + request.Method;
                // No template is stored, so the sink registers its own.
                if (HttpMethods.IsHead(request.Method))
                    response.StatusCode = 404;
                else
                    answer = "{\"acknowledged\":true}";
            }
        }
        else if (path.StartsWith("/api/events/raw"))
        {
            kind = "Seq events";
            response.StatusCode = 201;
            answer = "{}";
        }
        else if (path == "/api/v2/spans")
        {
            kind = "Zipkin spans";
            response.StatusCode = 202;
        }
        else if (path.EndsWith("/v1/logs") || path.EndsWith("/v1/traces") || path.EndsWith("/v1/metrics") || path.EndsWith("/Export"))
        {
            kind = "OTLP " + (path.Contains("logs") ? "logs" : path.Contains("trace") ? "traces" : "metrics");
            if (contentType.StartsWith("application/grpc"))
            {
                // An empty export response: an uncompressed message of length 0, then grpc-status 0.
                response.ContentType = "application/grpc";
                await response.Body.WriteAsync(new byte[5]);
                response.AppendTrailer("grpc-status", "0");
            }
            else
                response.ContentType = "application/x-protobuf";
        }
        else
        {
            kind = "Unknown";
            response.StatusCode = 404;
        }

        Received.Enqueue(new Request(kind, path, request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()), text));
        Console.WriteLine($"{kind} {path}: {text}");
        await response.WriteAsync(answer);
    }
}
