namespace Bastion.Core.Storage;

/// <summary>One file in the Drive target folder, as listed after the last sync.</summary>
public class RemoteFileInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }
}
