/*
 * Names the states of background synchronization, from offline to error.
 */
namespace Bastion.Core.Storage;

/// <summary>Background synchronization status.</summary>
public enum SyncStatus
{
    Offline,
    Connecting,
    Idle,
    Syncing,
    Synced,
    Conflict,
    Error
}
