/*
 * Before each test, starts the Drive stub in a temp folder, and afterwards stops it and deletes
 * the folder. The test points the shared Drive settings at the stub and saves a one-resistor sheet
 * under workspace/examples. It then runs the Explorer's Sync command. It checks that the stub's
 * storage holds the sheet under the configured folder name, and that the Explorer's cloud node
 * lists it.
 */
using Bastion.App.ViewModels;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Serialization;
using Bastion.Core.Storage;
using DriveStub;

namespace Bastion.Tests.App;

/// <summary>
/// The Explorer's Sync button against the Drive stub. It shares GoogleDriveConfigService's one set
/// of settings with the Storage and Settings window tests, so it runs in their collection.
/// </summary>
[Collection("Shared settings")]
public sealed class ExplorerDriveSyncTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("bastion-explorer-drive-").FullName;
    private DriveStubServer _stub = null!;

    public async ValueTask InitializeAsync() => _stub = await DriveStubServer.StartAsync(Path.Combine(_root, "drive"));

    public async ValueTask DisposeAsync()
    {
        // The stub is stopped before its storage folder is deleted.
        await _stub.DisposeAsync();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Sync_uploads_the_example_sheets_and_lists_them_under_the_cloud_node()
    {
        // These settings are shared across tests, so this test overwrites them. It points the API
        // and token URLs at the stub, uses an empty refresh token, and sets Bastion_Explorer as
        // the Drive folder.
        var s = GoogleDriveConfigService.Instance.Settings;
        (s.ClientId, s.RefreshToken, s.FolderName, s.ApiBaseUrl, s.TokenUrl) = ("explorer", "", "Bastion_Explorer", _stub.BaseUrl, _stub.BaseUrl + "/token");
        string examples = Directory.CreateDirectory(Path.Combine(_root, "workspace", "examples")).FullName;
        var doc = new SchematicDocument { Components = { StandardLibraryCatalog.FindById("std:resistor")!.CreateInstance("R1", new Point2D(0, 0)) } };
        SchematicSerializer.SaveToFile(doc, Path.Combine(examples, "blink.eda.json"));
        // The sync service is rooted at workspace, so it finds the sheet in workspace/examples.
        var explorer = new SolutionExplorerViewModel(new GoogleDriveSyncService(Path.Combine(_root, "workspace")));

        await explorer.SyncGoogleDriveCommand.ExecuteAsync(null);

        // The uploaded file sits in the stub's storage under the folder name, and it loads back
        // with R1.
        Assert.Equal("R1", Assert.Single(SchematicSerializer.LoadFromFile(Path.Combine(_root, "drive", "Bastion_Explorer", "blink.eda.json")).Components).Id);
        // The cloud folder is a child of the first root node.
        var cloud = explorer.RootNodes[0].Children.Single(n => n.Type == ExplorerItemType.CloudFolder);
        Assert.Equal(["blink.eda.json"], cloud.Children.Select(n => n.Name));
        Assert.StartsWith("Google Drive: Synced 1 file(s)", explorer.SyncStatusText);
        Assert.False(explorer.IsSyncing);
    }
}
