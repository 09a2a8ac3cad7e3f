/*
 * Copies schematic files into a single Google Drive folder and keeps a list of what that folder
 * holds. Each public upload goes through RunAsync, which signs in if needed, finds or creates the
 * folder, and lists its files before and after the work. UploadAsync uses that list to decide
 * between replacing an existing file and creating a new one. Files staged in the cache folder are
 * deleted only after Drive accepts them, so a failed run leaves them for the next one. The access
 * token and folder id are kept on the instance and are reset together when any step fails.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Bastion.Core.Models;
using Bastion.Core.Serialization;

namespace Bastion.Core.Storage;

/// <summary>
/// Mirrors the workspace's schematics into one Drive folder over the Drive v3 REST API, signing
/// in through the OAuth2 token endpoint. Uploads first land in <c>.google_drive_sync/</c> and
/// leave it only once Drive has them, so a save made offline or without credentials goes up
/// with the next sync. Failures end in a status and a false result, never an exception,
/// because callers only log StatusMessage.
/// </summary>
public class GoogleDriveSyncService
{
    private const string FolderMime = "application/vnd.google-apps.folder";
    /// <summary>
    /// One client is shared by all instances. When a request passes 30 seconds it throws
    /// TaskCanceledException, which RunAsync reports as Offline.
    /// </summary>
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _workspaceRoot;
    private string? _accessToken;
    private string? _folderId;

    public GoogleDriveSyncService(string root)
    {
        _workspaceRoot = root;
        // The starting status depends only on whether a client id is set; no network call is made
        // here.
        if (HasCredentials) { CurrentStatus = SyncStatus.Idle; StatusMessage = "Ready to sync."; }
        else { CurrentStatus = SyncStatus.Offline; StatusMessage = NoCredentialsMessage; }
    }

    public SyncStatus CurrentStatus { get; private set; }
    public string StatusMessage { get; private set; }
    public string TargetFolder => Settings.FolderName;
    public bool IsAuthenticated => _accessToken != null;
    public List<RemoteFileInfo> RemoteFiles { get; } = new();
    public event Action<SyncStatus, string>? StatusChanged;

    private static GoogleDriveSettings Settings => GoogleDriveConfigService.Instance.Settings;
    private static bool HasCredentials => !string.IsNullOrWhiteSpace(Settings.ClientId);
    private const string NoCredentialsMessage = "Offline: no Google Drive client id set (Settings > Google Drive).";
    private string CacheDir => Path.Combine(_workspaceRoot, ".google_drive_sync");
    private static string Api => Settings.ApiBaseUrl.TrimEnd('/') + "/drive/v3";
    private static string UploadApi => Settings.ApiBaseUrl.TrimEnd('/') + "/upload/drive/v3";

    /// <summary>Uploads every *.eda.json in the folder (workspace root when null) and the offline cache.</summary>
    public Task<bool> SyncWorkspaceAsync(string? folder = null)
    {
        var dir = folder == null ? _workspaceRoot : Path.Combine(_workspaceRoot, folder);
        // The folder is listed before any network work, and only at its top level. A missing
        // folder gives an empty list, so only the cache is flushed.
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.eda.json").ToList() : new List<string>();
        return RunAsync(async () =>
        {
            foreach (var f in files) await UploadAsync(Path.GetFileName(f), await File.ReadAllBytesAsync(f));
            int cached = await FlushCacheAsync();
            // The count adds the workspace files to the flushed cache files, so 3 files plus 2
            // staged ones gives "Synced 5 file(s)". The second number is the Drive listing taken
            // after the work.
            return $"Synced {files.Count + cached} file(s); {RemoteFiles.Count} in '{TargetFolder}'.";
        });
    }

    public Task<bool> UploadSchematicAsync(string path, SchematicDocument doc)
    {
        // With an empty path and a document named Amp, the file is named "Amp.eda.json". If
        // Metadata is null, it is named "Untitled.eda.json".
        var name = string.IsNullOrWhiteSpace(path) ? (doc.Metadata?.Name ?? "Untitled") + ".eda.json" : Path.GetFileName(path);
        try
        {
            Directory.CreateDirectory(CacheDir);
            // The file is written to the cache before any network call, so it survives a failed or
            // offline run. A copy already staged under the same name is overwritten.
            File.WriteAllText(Path.Combine(CacheDir, name), SchematicSerializer.Serialize(doc));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(SyncStatus.Error, "Could not stage upload: " + ex.Message);
            return Task.FromResult(false);
        }
        return RunAsync(async () => { await FlushCacheAsync(); return $"Uploaded {name} to '{TargetFolder}'."; });
    }

    public Task<bool> UploadCurrentSchematicAsync(SchematicDocument doc, string path) => UploadSchematicAsync(path, doc);

    private async Task<bool> RunAsync(Func<Task<string>> work)
    {
        // Without a client id nothing is sent, and any staged files stay in the cache.
        if (!HasCredentials) { SetStatus(SyncStatus.Offline, NoCredentialsMessage); return false; }
        try
        {
            // A token already held is reused across calls; it is replaced only after a failure
            // clears it.
            if (_accessToken == null)
            {
                SetStatus(SyncStatus.Connecting, "Signing in to Google Drive...");
                _accessToken = await RequestTokenAsync();
            }
            SetStatus(SyncStatus.Syncing, $"Syncing with '{TargetFolder}'...");
            // This listing must come before the work, because UploadAsync finds files to overwrite
            // by name in RemoteFiles.
            await RefreshRemoteFilesAsync();
            var message = await work();
            await RefreshRemoteFilesAsync();
            // This changes only the shared in-memory settings.
            Settings.LastSyncTime = DateTime.UtcNow;
            SetStatus(SyncStatus.Synced, message);
            return true;
        }
        catch (Exception ex)
        {
            // A rejected or expired token is dropped so the next attempt signs in again.
            _accessToken = null;
            _folderId = null;
            // An HttpRequestException with no status code means no response arrived, so the status
            // is Offline. An HTTP error status, or a missing JSON property, gives Error instead.
            bool unreachable = ex is TaskCanceledException || ex is HttpRequestException { StatusCode: null };
            SetStatus(unreachable ? SyncStatus.Offline : SyncStatus.Error,
                (unreachable ? "Offline: Google Drive unreachable: " : "Google Drive sync failed: ") + ex.Message);
            return false;
        }
    }

    private async Task<string> RequestTokenAsync()
    {
        var form = new Dictionary<string, string>
        {
            ["client_id"] = Settings.ClientId,
            ["client_secret"] = Settings.ClientSecret,
            ["grant_type"] = string.IsNullOrEmpty(Settings.RefreshToken) ? "client_credentials" : "refresh_token",
        };
        if (!string.IsNullOrEmpty(Settings.RefreshToken)) form["refresh_token"] = Settings.RefreshToken;
        using var resp = await s_http.PostAsync(Settings.TokenUrl, new FormUrlEncodedContent(form));
        resp.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        // If the reply has no access_token, GetProperty throws, and RunAsync reports the failure
        // as Error.
        return json.RootElement.GetProperty("access_token").GetString()!;
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string url, HttpContent? content = null)
    {
        // Disposing the request also disposes the content passed in.
        using var req = new HttpRequestMessage(method, url) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        using var resp = await s_http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
    }

    private static string Query(string q) => Uri.EscapeDataString(q);
    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled.
    /// For example, Bob's becomes 'Bob\'s'.
    /// </summary>
    private static string Quote(string s) => "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    private async Task<string> EnsureFolderAsync()
    {
        if (_folderId != null) return _folderId;
        using (var found = await SendAsync(HttpMethod.Get,
            $"{Api}/files?q={Query($"name={Quote(TargetFolder)} and mimeType='{FolderMime}' and trashed=false")}&fields=files(id,name)"))
        {
            var files = found.RootElement.GetProperty("files");
            // If several folders have the target name, the first one listed is used.
            if (files.GetArrayLength() > 0) return _folderId = files[0].GetProperty("id").GetString()!;
        }
        // The folder is created without a parent.
        var meta = JsonSerializer.Serialize(new { name = TargetFolder, mimeType = FolderMime });
        using var created = await SendAsync(HttpMethod.Post, $"{Api}/files", new StringContent(meta, Encoding.UTF8, "application/json"));
        return _folderId = created.RootElement.GetProperty("id").GetString()!;
    }

    private async Task RefreshRemoteFilesAsync()
    {
        var folderId = await EnsureFolderAsync();
        // Only one page of results is read, holding at most 1000 entries.
        using var list = await SendAsync(HttpMethod.Get,
            $"{Api}/files?q={Query($"{Quote(folderId)} in parents and trashed=false")}&pageSize=1000&fields=files(id,name,size,modifiedTime)");
        // The list is rebuilt from the reply each time.
        RemoteFiles.Clear();
        foreach (var f in list.RootElement.GetProperty("files").EnumerateArray())
        {
            RemoteFiles.Add(new RemoteFileInfo
            {
                Id = f.GetProperty("id").GetString() ?? string.Empty,
                Name = f.GetProperty("name").GetString() ?? string.Empty,
                // Drive v3 writes int64 values as JSON strings.
                SizeBytes = f.TryGetProperty("size", out var size) && long.TryParse(size.GetString(), out var n) ? n : 0,
                LastModified = f.TryGetProperty("modifiedTime", out var mt)
                    ? DateTime.Parse(mt.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) : default,
            });
        }
    }

    /// <summary>A name already in the folder is overwritten in place (simple upload) rather than duplicated.</summary>
    private async Task UploadAsync(string name, byte[] content)
    {
        var body = new ByteArrayContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Names are compared exactly, so a name that differs only in letter case becomes a new
        // file.
        var existing = RemoteFiles.FirstOrDefault(f => f.Name == name);
        if (existing != null)
        {
            // A media PATCH replaces the file's contents and keeps its id and folder.
            using var _ = await SendAsync(HttpMethod.Patch, $"{UploadApi}/files/{Uri.EscapeDataString(existing.Id)}?uploadType=media", body);
            return;
        }
        // The metadata part, which names the file and its parent folder, must come before the
        // content part.
        var multipart = new MultipartContent("related")
        {
            new StringContent(JsonSerializer.Serialize(new { name, parents = new[] { await EnsureFolderAsync() } }), Encoding.UTF8, "application/json"),
            body,
        };
        using var created = await SendAsync(HttpMethod.Post, $"{UploadApi}/files?uploadType=multipart", multipart);
        // The new entry is added at once, so a second upload of the same name in the same run
        // patches the file instead of creating a duplicate.
        RemoteFiles.Add(new RemoteFileInfo { Id = created.RootElement.GetProperty("id").GetString() ?? string.Empty, Name = name });
    }

    private async Task<int> FlushCacheAsync()
    {
        if (!Directory.Exists(CacheDir)) return 0;
        var files = Directory.GetFiles(CacheDir);
        foreach (var f in files)
        {
            await UploadAsync(Path.GetFileName(f), await File.ReadAllBytesAsync(f));
            // The staged file is deleted only after its upload succeeds. An exception stops the
            // loop and leaves the remaining files in the cache.
            File.Delete(f);
        }
        return files.Length;
    }

    private void SetStatus(SyncStatus status, string message)
    {
        CurrentStatus = status;
        StatusMessage = message;
        // The event is raised on the calling thread at every status change, including intermediate
        // ones such as Connecting.
        StatusChanged?.Invoke(status, message);
    }
}
