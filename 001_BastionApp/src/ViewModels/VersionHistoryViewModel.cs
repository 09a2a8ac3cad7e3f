/*
 * Lets a user list, create and restore saved schematic snapshots, and see how a chosen snapshot
 * differs from the open document. The view model holds a VersionHistoryManager and two delegates:
 * one fetches the current document and one receives a restored one. The delegates arrive through
 * the constructor or later through SetDocumentProvider, and until a provider is set, snapshot
 * creation does nothing and the diff view shows placeholder text. Selecting a snapshot fires the
 * generated change hook, which rebuilds that snapshot's document and diffs it against the current
 * one.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Models;
using Bastion.Core.Storage;

namespace Bastion.App.ViewModels
{
    public partial class VersionHistoryViewModel : ObservableObject
    {
        /// <summary>
        /// Falls back to a default-constructed manager when none is passed in.
        /// </summary>
        private readonly VersionHistoryManager _historyManager;
        /// <summary>
        /// Both delegates start null unless passed in, and SetDocumentProvider replaces them later.
        /// </summary>
        private Func<SchematicDocument?>? _currentDocumentProvider;
        private Action<SchematicDocument>? _restoreCallback;

        [ObservableProperty]
        private ObservableCollection<SnapshotRecord> _snapshots = new();

        [ObservableProperty]
        private SnapshotRecord? _selectedSnapshot;

        [ObservableProperty]
        private string _diffSummary = "Select a past snapshot to view structural changes.";

        /// <summary>
        /// Kept in step with SelectedSnapshot by the change hook below, for view elements that
        /// depend on having a selection.
        /// </summary>
        [ObservableProperty]
        private bool _hasSelectedSnapshot;

        [ObservableProperty]
        private string _statusMessage = "Version history active.";

        public VersionHistoryViewModel(
            VersionHistoryManager? historyManager = null,
            Func<SchematicDocument?>? currentDocumentProvider = null,
            Action<SchematicDocument>? restoreCallback = null)
        {
            _historyManager = historyManager ?? new VersionHistoryManager();
            _currentDocumentProvider = currentDocumentProvider;
            _restoreCallback = restoreCallback;

            // Loads the list at construction so the view has snapshots on first display.
            RefreshSnapshots();
        }

        /// <summary>
        /// Replaces both delegates together and leaves the listed snapshots as they are.
        /// </summary>
        public void SetDocumentProvider(Func<SchematicDocument?> provider, Action<SchematicDocument> restoreCallback)
        {
            _currentDocumentProvider = provider;
            _restoreCallback = restoreCallback;
        }

        [RelayCommand]
        public void RefreshSnapshots()
        {
            // Refills the existing collection instead of replacing it, so bindings keep pointing
            // at the same instance.
            Snapshots.Clear();
            foreach (var s in _historyManager.GetSnapshots())
            {
                Snapshots.Add(s);
            }
            StatusMessage = $"Found {Snapshots.Count} saved snapshots in .history/";
        }

        [RelayCommand]
        public void CreateManualSnapshot()
        {
            // Without a provider the command returns and leaves StatusMessage unchanged.
            if (_currentDocumentProvider == null) return;
            var doc = _currentDocumentProvider();

            var snapshot = _historyManager.CreateSnapshot(doc!, "Manual Checkpoint", "User requested snapshot");
            Services.AppLogService.LogAudit($"Created manual version history snapshot '{snapshot.Id}' ({snapshot.ComponentCount} components).", "App");
            // The list is refreshed first and the snapshot selected after. The selection fires the
            // change hook, which shows the new snapshot's diff against the current document.
            RefreshSnapshots();
            SelectedSnapshot = snapshot;
        }

        [RelayCommand]
        public void RestoreSelectedSnapshot()
        {
            if (SelectedSnapshot == null)
            {
                StatusMessage = "Please select a snapshot to restore.";
                return;
            }

            try
            {
                // Both the restore and the callback sit inside the try, so a failure in either
                // becomes the status text and an error log entry.
                var restored = _historyManager.RestoreSnapshot(SelectedSnapshot);
                _restoreCallback?.Invoke(restored);
                StatusMessage = $"✔ Restored workspace to version from {SelectedSnapshot.TimestampUtc:yyyy-MM-dd HH:mm:ss} UTC.";
                Services.AppLogService.LogInfo($"Restored schematic to snapshot {SelectedSnapshot.Id} ({restored.Components.Count} components).", "History");
            }
            catch (Exception ex)
            {
                StatusMessage = "Restore failed: " + ex.Message;
                Services.AppLogService.LogError("Failed to restore snapshot: " + ex.Message, "History");
            }
        }

        /// <summary>
        /// Called by the toolkit-generated setter each time SelectedSnapshot changes, including
        /// when it is set to null.
        /// </summary>
        partial void OnSelectedSnapshotChanged(SnapshotRecord? value)
        {
            HasSelectedSnapshot = value != null;
            if (value == null || _currentDocumentProvider == null)
            {
                DiffSummary = "Select a past snapshot to view structural changes.";
                return;
            }

            try
            {
                // The snapshot is rebuilt here only as the old side of the comparison, and nothing
                // is passed to the restore callback.
                var oldDoc = _historyManager.RestoreSnapshot(value);
                var currentDoc = _currentDocumentProvider();

                // The diff runs from the snapshot as the old side to the current workspace as the
                // new side, matching the header text.
                var diff = VersionHistoryManager.ComputeDiff(oldDoc, currentDoc!);
                DiffSummary = $"Comparing [{value.TimestampUtc:HH:mm:ss}] -> [Current Workspace]:\n\n" +
                              diff.GenerateHumanReadableSummary();
            }
            catch (Exception ex)
            {
                DiffSummary = "Could not load diff for selected snapshot: " + ex.Message;
            }
        }
    }
}
