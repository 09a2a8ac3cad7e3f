namespace Bastion.Core.Storage;

/// <summary>
/// Google Drive account and target folder. The endpoint URLs are settings so a local stand-in
/// (stubs/DriveStub) can take Google's place for tests and offline tries.
/// </summary>
public class GoogleDriveSettings
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    /// <summary>
    /// Google grants Drive access only for a user's consent, so against the real service a
    /// refresh token from a one-time OAuth consent is needed; without one the token request
    /// falls back to client_credentials.
    /// </summary>
    public string RefreshToken { get; set; } = string.Empty;
    public string FolderName { get; set; } = "Bastion_Cloud_Schematics";
    public bool AutoSyncOnSave { get; set; }
    public DateTime? LastSyncTime { get; set; }
    public string TokenUrl { get; set; } = "https://oauth2.googleapis.com/token";
    /// <summary>Host of the Drive v3 API; <c>/drive/v3</c> and <c>/upload/drive/v3</c> are added to it.</summary>
    public string ApiBaseUrl { get; set; } = "https://www.googleapis.com";
}
