using Bastion.Core.Models;
namespace Bastion.Core.Storage;
// SKELETON: replaced by the real implementation.
public class RemoteFileInfo { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public long SizeBytes { get; set; } public DateTime LastModified { get; set; } }
public class GoogleDriveSettings { public string ClientId { get; set; } = ""; public string ClientSecret { get; set; } = ""; public string FolderName { get; set; } = ""; public bool AutoSyncOnSave { get; set; } public DateTime? LastSyncTime { get; set; } }
public class GoogleDriveConfigService { public static GoogleDriveConfigService Instance { get; } = new(); public GoogleDriveSettings Settings { get; } = new(); }
public class GoogleDriveSyncService
{
    public GoogleDriveSyncService(string root) { }
    public SyncStatus CurrentStatus { get; }
    public string StatusMessage { get; } = "";
    public string TargetFolder { get; } = "";
    public bool IsAuthenticated { get; }
    public List<RemoteFileInfo> RemoteFiles { get; } = new();
    public event Action<SyncStatus, string>? StatusChanged;
    public Task<bool> SyncWorkspaceAsync(string? folder = null) => throw new NotImplementedException();
    public Task<bool> UploadSchematicAsync(string path, SchematicDocument doc) => throw new NotImplementedException();
    public Task<bool> UploadCurrentSchematicAsync(SchematicDocument doc, string path) => throw new NotImplementedException();
}
