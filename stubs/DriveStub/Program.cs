// Stand-in for Google Drive used for tests and local tries: run it, then point Bastion's Drive settings at it.
// Usage: dotnet run --project stubs/DriveStub -- [storageFolder] [url]
var root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "bastion-drive-stub");
var url = args.Length > 1 ? args[1] : "http://127.0.0.1:8790";
await using var server = await DriveStub.DriveStubServer.StartAsync(root, url);
Console.WriteLine($"DriveStub storing files in {Path.GetFullPath(root)}");
Console.WriteLine($"Set Google Drive settings: ApiBaseUrl={server.BaseUrl}  TokenUrl={server.BaseUrl}/token  ClientId=<anything>");
await server.WaitForShutdownAsync();
