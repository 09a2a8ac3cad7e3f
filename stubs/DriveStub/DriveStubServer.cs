// Stand-in for Google Drive used for tests and local tries: Drive v3 file API and OAuth2 token endpoint on 127.0.0.1.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace DriveStub;

/// <summary>
/// Serves the parts of Drive v3 that Bastion calls (files list, folder create, multipart and
/// simple upload) under Google's own paths, so only the host in Bastion's settings changes.
/// Folders are directories and files are files under the storage root; an id is the hex of
/// the relative path, which keeps the stub free of any index to keep in step.
/// </summary>
public sealed class DriveStubServer : IAsyncDisposable
{
    private const string FolderMime = "application/vnd.google-apps.folder";
    private readonly WebApplication _app;
    private readonly string _root;
    private readonly ConcurrentDictionary<string, bool> _tokens = new();

    public string BaseUrl { get; }

    private DriveStubServer(WebApplication app, string root)
    {
        _app = app;
        _root = root;
        BaseUrl = app.Urls.First().TrimEnd('/');
    }

    /// <summary>Port 0 in the url picks a free port; BaseUrl tells which.</summary>
    public static async Task<DriveStubServer> StartAsync(string storageRoot, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var root = Path.GetFullPath(storageRoot);
        Directory.CreateDirectory(root);
        DriveStubServer? server = null;
        app.MapPost("/token", (HttpRequest r) => server!.Token(r));
        app.MapGet("/drive/v3/files", (HttpRequest r) => server!.Guard(r, () => server.List(r.Query["q"].ToString())));
        app.MapPost("/drive/v3/files", (HttpRequest r) => server!.Guard(r, () => server.CreateAsync(r)));
        app.MapPost("/upload/drive/v3/files", (HttpRequest r) => server!.Guard(r, () => server.UploadAsync(r)));
        app.MapMethods("/upload/drive/v3/files/{id}", ["PATCH"], (HttpRequest r, string id) => server!.Guard(r, () => server.UpdateAsync(r, id)));
        await app.StartAsync();
        return server = new DriveStubServer(app, root);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private async Task<IResult> Token(HttpRequest r)
    {
        var form = await r.ReadFormAsync();
        if (string.IsNullOrWhiteSpace(form["client_id"])) return Results.BadRequest(new { error = "invalid_client" });
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = true;
        return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
    }

    private Task<IResult> Guard(HttpRequest r, Func<Task<IResult>> action)
    {
        var auth = r.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && _tokens.ContainsKey(auth[7..]) ? action() : Task.FromResult(Results.Unauthorized());
    }

    /// <summary>Understands the q clauses Drive clients use: name=, mimeType=, 'id' in parents; trashed is ignored.</summary>
    private Task<IResult> List(string q)
    {
        string? Arg(string pattern) { var m = Regex.Match(q, pattern); return m.Success ? Regex.Unescape(m.Groups[1].Value) : null; }
        var name = Arg(@"name\s*=\s*'((?:[^'\\]|\\.)*)'");
        var mime = Arg(@"mimeType\s*=\s*'([^']*)'");
        var parent = Arg(@"'([^']*)'\s+in\s+parents");
        var scope = parent == null ? _root : PathOf(parent);
        var entries = !Directory.Exists(scope) ? [] : Directory.EnumerateFileSystemEntries(scope, "*",
            parent == null ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        var files = entries
            .Where(p => name == null || Path.GetFileName(p) == name)
            .Where(p => mime == null || (mime == FolderMime) == Directory.Exists(p))
            .Select(Describe).ToList();
        return Task.FromResult(Results.Json(new { files }));
    }

    /// <summary>Metadata-only create; Bastion uses it for its folder.</summary>
    private async Task<IResult> CreateAsync(HttpRequest r)
    {
        var meta = await JsonSerializer.DeserializeAsync<Meta>(r.Body, JsonSerializerOptions.Web) ?? new Meta();
        var path = NewPath(meta);
        if (meta.MimeType == FolderMime) Directory.CreateDirectory(path); else await File.WriteAllBytesAsync(path, []);
        return Results.Json(Describe(path));
    }

    /// <summary>uploadType=multipart: a JSON metadata part, then the content part.</summary>
    private async Task<IResult> UploadAsync(HttpRequest r)
    {
        var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(r.ContentType).Boundary).Value;
        if (r.Query["uploadType"] != "multipart" || boundary == null) return Results.BadRequest(new { error = "only uploadType=multipart is served" });
        var reader = new MultipartReader(boundary, r.Body);
        // Each part is read before the next is fetched: fetching drains the part before it.
        var metaPart = await reader.ReadNextSectionAsync();
        var meta = metaPart == null ? null : await JsonSerializer.DeserializeAsync<Meta>(metaPart.Body, JsonSerializerOptions.Web);
        var media = await reader.ReadNextSectionAsync();
        if (meta == null || media == null) return Results.BadRequest(new { error = "metadata and media parts expected" });
        var path = NewPath(meta);
        await using (var file = File.Create(path)) await media.Body.CopyToAsync(file);
        return Results.Json(Describe(path));
    }

    /// <summary>uploadType=media on an existing id: the body replaces the content.</summary>
    private async Task<IResult> UpdateAsync(HttpRequest r, string id)
    {
        var path = PathOf(id);
        if (!File.Exists(path)) return Results.NotFound(new { error = "file not found" });
        await using (var file = File.Create(path)) await r.Body.CopyToAsync(file);
        return Results.Json(Describe(path));
    }

    private string NewPath(Meta meta)
    {
        var dir = meta.Parents is [var p, ..] ? PathOf(p) : _root;
        if (!Directory.Exists(dir)) throw new BadHttpRequestException("parent not found", 404);
        return Path.Combine(dir, Path.GetFileName(meta.Name ?? "Untitled"));
    }

    private string PathOf(string id)
    {
        var rel = id == "root" ? "" : Encoding.UTF8.GetString(Convert.FromHexString(id));
        var full = Path.GetFullPath(Path.Combine(_root, rel));
        return full.StartsWith(_root) ? full : throw new BadHttpRequestException("bad id", 404);
    }

    private object Describe(string path)
    {
        var id = Convert.ToHexString(Encoding.UTF8.GetBytes(Path.GetRelativePath(_root, path).Replace('\\', '/')));
        if (Directory.Exists(path))
            return new { id, name = Path.GetFileName(path), mimeType = FolderMime, modifiedTime = Directory.GetLastWriteTimeUtc(path).ToString("o") };
        var info = new FileInfo(path);
        return new { id, name = info.Name, mimeType = "application/json", size = info.Length.ToString(), modifiedTime = info.LastWriteTimeUtc.ToString("o") };
    }

    private sealed class Meta
    {
        public string? Name { get; set; }
        public string? MimeType { get; set; }
        public List<string>? Parents { get; set; }
    }
}
