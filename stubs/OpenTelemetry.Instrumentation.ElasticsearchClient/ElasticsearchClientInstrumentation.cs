// Stand-in for the OpenTelemetry.Instrumentation.ElasticsearchClient package, which the NuGet
// registry here does not serve: the one member SeriLogger.AddTracing calls. Elasticsearch.Net starts
// an activity for each request only while its DiagnosticSource has a listener; this listens, names
// and tags those activities, and has the tracer provider record them as spans.
using System.Diagnostics;
using Elasticsearch.Net;
using Elasticsearch.Net.Diagnostics;

namespace OpenTelemetry.Trace
{
    public static class ElasticsearchClientInstrumentationExtensions
    {
        public static TracerProviderBuilder AddElasticsearchClientInstrumentation(this TracerProviderBuilder builder)
        {
            ElasticsearchClientListener.EnsureSubscribed();
            return builder.AddLegacySource(DiagnosticSources.RequestPipeline.CallElasticsearch);
        }
    }

    sealed class ElasticsearchClientListener : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        static readonly IDisposable Subscription = DiagnosticListener.AllListeners.Subscribe(new ElasticsearchClientListener());

        public static void EnsureSubscribed() => GC.KeepAlive(Subscription);

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == DiagnosticSources.RequestPipeline.SourceName)
                listener.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object?> diagnostic)
        {
            var activity = Activity.Current;
            if (activity?.OperationName != DiagnosticSources.RequestPipeline.CallElasticsearch)
                return;
            switch (diagnostic.Value)
            {
                case RequestData request:
                    activity.DisplayName = $"Elasticsearch {request.Method} {request.PathAndQuery}";
                    activity.SetTag("db.system", "elasticsearch")
                        .SetTag("http.request.method", request.Method.ToString())
                        .SetTag("url.full", request.Uri?.ToString());
                    break;
                case IApiCallDetails call:
                    activity.SetTag("http.response.status_code", call.HttpStatusCode);
                    if (!call.Success)
                        activity.SetStatus(ActivityStatusCode.Error, call.OriginalException?.Message);
                    break;
            }
        }

        public void OnError(Exception error) { }

        public void OnCompleted() { }
    }
}
