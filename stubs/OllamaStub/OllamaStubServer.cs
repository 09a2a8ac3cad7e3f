// Stand-in for a local Ollama used for tests and local tries: serves /api/tags with the model names it is started with, on 127.0.0.1.
namespace OllamaStub;

/// <summary>
/// Answers Ollama's model list, GET /api/tags, under Ollama's own path, so only the endpoint in
/// Bastion's settings changes. It holds no weights and runs no model: the list is the names given.
/// </summary>
public sealed class OllamaStubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string BaseUrl { get; }

    private OllamaStubServer(WebApplication app)
    {
        _app = app;
        BaseUrl = app.Urls.First().TrimEnd('/');
    }

    /// <summary>Port 0 in the url picks a free port; BaseUrl tells which.</summary>
    public static async Task<OllamaStubServer> StartAsync(IReadOnlyList<string> modelNames, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapGet("/api/tags", () => Results.Json(new { models = modelNames.Select(name => new { name, model = name }) }));
        await app.StartAsync();
        return new OllamaStubServer(app);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
