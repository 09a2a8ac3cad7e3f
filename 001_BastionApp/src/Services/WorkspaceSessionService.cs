/*
 * Keeps a small JSON record of recently opened files and the canvas zoom and pan. It is loaded
 * when the shared instance is built and written back when a file is opened or SaveSession is
 * called. Files live in a per-user Bastion folder under the application-data directory, falling
 * back to the app's base directory. A second copy of the session goes to the current working
 * directory, and LoadSession reads that copy when the per-user file is missing. SaveSession can
 * also write a full schematic document to a fixed autosave path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bastion.Core.Models;
using Bastion.Core.Serialization;

namespace Bastion.App.Services
{
    /// <summary>
    /// Serializable representation of the workspace state to be persisted across runs.
    /// </summary>
    public class WorkspaceSessionModel
    {
        /// <summary>
        /// These names are the on-disk keys. A key missing from a loaded file leaves the property
        /// at its initializer value; e.g. no "canvasScale" gives 1.0.
        /// </summary>
        [JsonPropertyName("lastOpenedFilePath")]
        public string? LastOpenedFilePath { get; set; }

        [JsonPropertyName("recentFiles")]
        public List<string> RecentFiles { get; set; } = new();

        [JsonPropertyName("canvasScale")]
        public double CanvasScale { get; set; } = 1.0;

        [JsonPropertyName("canvasOffsetX")]
        public double CanvasOffsetX { get; set; } = 200.0;

        [JsonPropertyName("canvasOffsetY")]
        public double CanvasOffsetY { get; set; } = 150.0;

        /// <summary>
        /// Overwritten with the current UTC time on every save.
        /// </summary>
        [JsonPropertyName("lastSavedTimestamp")]
        public DateTime LastSavedTimestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Service managing workspace session persistence, recent files history,
    /// and autosave draft checkpoints.
    /// </summary>
    public class WorkspaceSessionService
    {
        /// <summary>
        /// Also used as a bare relative name, which resolves against the current working directory
        /// for the second copy.
        /// </summary>
        private const string SessionFileName = "workspace_session.json";
        private const string AutosaveFileName = "workspace_autosave.eda.json";

        public WorkspaceSessionModel Session { get; private set; } = new();

        public WorkspaceSessionService()
        {
            // Loading happens here, so Session holds the file contents or the defaults before any
            // caller uses it; load errors are logged, not thrown.
            LoadSession();
        }

        /// <summary>
        /// Gets the user's application data directory where config/session is saved.
        /// </summary>
        public static string GetStorageDirectory()
        {
            try
            {
                // Each path getter calls this, so the folder is checked and created if missing on
                // every call. If the folder path is empty or creation throws,
                // AppContext.BaseDirectory is used.
                var basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!string.IsNullOrEmpty(basePath))
                {
                    var bastionDir = Path.Combine(basePath, "Bastion");
                    if (!Directory.Exists(bastionDir))
                    {
                        Directory.CreateDirectory(bastionDir);
                    }
                    return bastionDir;
                }
            }
            catch
            {
                // Fallback to app base directory if restricted permissions
            }
            return AppContext.BaseDirectory;
        }

        public static string GetSessionFilePath() => Path.Combine(GetStorageDirectory(), SessionFileName);

        public static string GetAutosaveFilePath() => Path.Combine(GetStorageDirectory(), AutosaveFileName);

        /// <summary>
        /// Loads the workspace session from persistent storage.
        /// </summary>
        public void LoadSession()
        {
            try
            {
                var persistentPath = GetSessionFilePath();
                // Prefers the per-user file, then the working-directory copy; with neither, path
                // is empty and the defaults stay.
                var path = File.Exists(persistentPath)
                    ? persistentPath
                    : File.Exists(SessionFileName) ? SessionFileName : string.Empty;

                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // Malformed JSON throws and is logged below, leaving Session unchanged; a JSON
                    // null literal deserializes to null and also leaves Session unchanged.
                    var loaded = JsonSerializer.Deserialize<WorkspaceSessionModel>(json);
                    if (loaded != null)
                    {
                        Session = loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogService.Instance.Error("WorkspaceSession", "Failed to load workspace session: " + ex.Message);
            }
        }

        /// <summary>
        /// Records a file in the recently opened history and persists the session.
        /// </summary>
        public void RecordOpenedFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;

            // GetFullPath makes the path absolute, so one file reached through different relative
            // paths is stored once; the duplicate check also ignores letter case.
            var fullPath = Path.GetFullPath(filePath);
            Session.LastOpenedFilePath = fullPath;

            // Removing then inserting moves an existing entry to the front, e.g. [A, B, C] with B
            // opened becomes [B, A, C].
            Session.RecentFiles.RemoveAll(f => string.Equals(f, fullPath, StringComparison.OrdinalIgnoreCase));
            Session.RecentFiles.Insert(0, fullPath);
            // History keeps only the ten most recent entries.
            if (Session.RecentFiles.Count > 10)
            {
                Session.RecentFiles = Session.RecentFiles.Take(10).ToList();
            }

            // Saving with no arguments writes the updated list and a fresh timestamp; the viewport
            // values stay as they were.
            SaveSession();
        }

        /// <summary>
        /// Persists the current workspace session configuration and viewport state to disk.
        /// </summary>
        public void SaveSession(string? filePath = null, double? scale = null, double? offsetX = null, double? offsetY = null, SchematicDocument? docToAutosave = null)
        {
            try
            {
                // With a filePath, the nested RecordOpenedFile call writes the session once before
                // the viewport values below are applied; this call then writes it again with them.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    Session.LastOpenedFilePath = Path.GetFullPath(filePath);
                    RecordOpenedFile(Session.LastOpenedFilePath);
                }

                // Null arguments leave the stored values as they are, so a caller can update only
                // the viewport or only the file.
                if (scale.HasValue) Session.CanvasScale = scale.Value;
                if (offsetX.HasValue) Session.CanvasOffsetX = offsetX.Value;
                if (offsetY.HasValue) Session.CanvasOffsetY = offsetY.Value;

                Session.LastSavedTimestamp = DateTime.UtcNow;

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(Session, options);
                // If this write throws, the working-directory copy and the autosave below are
                // skipped and the error is logged.
                File.WriteAllText(GetSessionFilePath(), json);

                // Also save a copy in the root working directory for legacy/portable access compatibility
                try
                {
                    File.WriteAllText(SessionFileName, json);
                }
                catch
                {
                    // ignore if root working directory is read-only
                }

                // The document is written only when one is passed; its failures reach the same
                // catch and log entry as the session file.
                if (docToAutosave != null)
                {
                    var autosavePath = GetAutosaveFilePath();
                    SchematicSerializer.SaveToFile(docToAutosave, autosavePath);
                }
            }
            catch (Exception ex)
            {
                AppLogService.Instance.Error("WorkspaceSession", "Failed to persist workspace session: " + ex.Message);
            }
        }

        /// <summary>
        /// Built by a static initializer that runs the constructor, so the shared instance loads
        /// the session file once.
        /// </summary>
        public static WorkspaceSessionService Instance { get; } = new();
    }
}
