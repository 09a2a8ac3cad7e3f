/*
 * Checks Google Drive sync against a local stub server that is started before each test over a
 * fresh temp directory. The stub keeps uploaded files under DriveDir, so a test can read what
 * arrived straight from disk. Tests write the shared GoogleDriveConfigService settings through
 * PointAtStub, either before or after building a GoogleDriveSyncService. Cleanup stops the stub
 * first and then deletes the whole temp root.
 */
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Serialization;
using Bastion.Core.Storage;
using DriveStub;

namespace Bastion.Tests.Storage;

/// <summary>Both tests set the shared GoogleDriveConfigService settings, so they run in turn with the other tests that set it.</summary>
[Collection("Shared settings")]
public sealed class GoogleDriveSyncTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("bastion-drive-").FullName;
    private DriveStubServer _stub = null!;
    private string DriveDir => Path.Combine(_root, "drive");
    /// <summary>
    /// Each read creates the folder if needed, which makes the path usable even when nothing has
    /// created it yet.
    /// </summary>
    private string Workspace => Directory.CreateDirectory(Path.Combine(_root, "workspace")).FullName;

    public async ValueTask InitializeAsync() => _stub = await DriveStubServer.StartAsync(DriveDir);

    public async ValueTask DisposeAsync()
    {
        // The stub serves from a folder inside _root, so it is stopped before that folder is
        // deleted.
        await _stub.DisposeAsync();
        Directory.Delete(_root, true);
    }

    private void PointAtStub()
    {
        var s = GoogleDriveConfigService.Instance.Settings;
        s.ClientId = "test-client";
        s.RefreshToken = "";
        s.FolderName = "Bastion_Test";
        // Both the API and the token endpoints are pointed at the stub's base URL.
        s.ApiBaseUrl = _stub.BaseUrl;
        s.TokenUrl = _stub.BaseUrl + "/token";
    }

    private static SchematicDocument Circuit() => new()
    {
        Components = { StandardLibraryCatalog.FindById("std:resistor")!.CreateInstance("R1", new Point2D(0, 0)) },
    };

    [Fact]
    public async Task UploadsSchematicAndListsItBack()
    {
        PointAtStub();
        var sync = new GoogleDriveSyncService(Workspace);
        // StatusMessage is the assertion message, so a failure shows the service's own
        // explanation.
        Assert.True(await sync.UploadSchematicAsync(Path.Combine(Workspace, "blink.eda.json"), Circuit()), sync.StatusMessage);
        Assert.Equal(SyncStatus.Synced, sync.CurrentStatus);
        // The file is read from the stub's backing folder, which proves it landed under the
        // configured folder name.
        var stored = SchematicSerializer.LoadFromFile(Path.Combine(DriveDir, "Bastion_Test", "blink.eda.json"));
        Assert.Equal("R1", Assert.Single(stored.Components).Id);

        // A fresh service, as the MCP tool makes per call, finds the folder and lists the file.
        var again = new GoogleDriveSyncService(Workspace);
        Assert.True(await again.SyncWorkspaceAsync(), again.StatusMessage);
        var remote = Assert.Single(again.RemoteFiles);
        Assert.Equal("blink.eda.json", remote.Name);
        Assert.True(remote.SizeBytes > 0);
    }

    [Fact]
    public async Task WithoutSettingsIsOfflineAndUploadsOnNextSync()
    {
        // With no ClientId the service starts Offline, as the next assertion checks.
        GoogleDriveConfigService.Instance.Settings.ClientId = "";
        var sync = new GoogleDriveSyncService(Workspace);
        Assert.Equal(SyncStatus.Offline, sync.CurrentStatus);
        Assert.False(await sync.SyncWorkspaceAsync());
        // The later assertions show that this failed upload still leaves the schematic in the
        // workspace for the next successful sync to push.
        Assert.False(await sync.UploadCurrentSchematicAsync(Circuit(), "offline.eda.json"));
        Assert.Equal(SyncStatus.Offline, sync.CurrentStatus);

        // The settings change after the service is built, and the same instance then syncs
        // successfully.
        PointAtStub();
        Assert.True(await sync.SyncWorkspaceAsync(), sync.StatusMessage);
        Assert.Equal("offline.eda.json", Assert.Single(sync.RemoteFiles).Name);
    }
}
