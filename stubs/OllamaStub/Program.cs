// Stand-in for a local Ollama used for tests and local tries: run it, then point Bastion's Custom Endpoint URL at it.
// Usage: dotnet run --project stubs/OllamaStub -- [url] model...
bool hasUrl = args.Length > 0 && args[0].StartsWith("http");
var url = hasUrl ? args[0] : "http://127.0.0.1:11434";
var models = args.Skip(hasUrl ? 1 : 0).ToList();
await using var server = await OllamaStub.OllamaStubServer.StartAsync(models, url);
Console.WriteLine($"OllamaStub listing {models.Count} model(s): {string.Join(", ", models)}");
Console.WriteLine($"Set Settings > AI Co-Pilot: provider Ollama (Local), Custom Endpoint URL={server.BaseUrl}");
await server.WaitForShutdownAsync();
