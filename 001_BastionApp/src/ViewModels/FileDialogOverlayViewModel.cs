using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels
{
    /// <summary>
    /// ViewModel driving the overlay file dialog.
    /// Manages listing directories and project JSON files for save and open operations.
    /// </summary>
    public partial class FileDialogOverlayViewModel : ObservableObject
    {
        /// <summary>
        /// Gets or sets a value indicating whether the overlay file dialog is currently open or visible on the main window.
        /// </summary>
        [ObservableProperty]
        private bool _isOpen;

        /// <summary>
        /// Gets or sets the current file dialog interaction operational mode (Save or Open).
        /// </summary>
        [ObservableProperty]
        private FileDialogMode _mode = FileDialogMode.Save;

        /// <summary>
        /// Gets or sets the description title displayed on the custom overlay header.
        /// </summary>
        [ObservableProperty]
        private string _title = "Save Bastion Schematic Sheet";

        /// <summary>
        /// Gets or sets the operational subtitle explaining the interaction flow.
        /// </summary>
        [ObservableProperty]
        private string _subtitle = "Choose a name and location to save your schematic design";

        /// <summary>
        /// Gets or sets the input file name for save or open operations.
        /// </summary>
        [ObservableProperty]
        private string _fileName = "my_circuit.eda.json";

        /// <summary>
        /// Gets or sets the currently targeted directory path.
        /// </summary>
        [ObservableProperty]
        private string _selectedDirectory = string.Empty;

        /// <summary>
        /// Gets the list of standard and recently accessed project directories available on the system.
        /// </summary>
        public ObservableCollection<string> AvailableDirectories { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Gets the list of project files found inside the selected directory.
        /// </summary>
        public ObservableCollection<FileItemInfo> DirectoryFiles { get; } = new ObservableCollection<FileItemInfo>();

        /// <summary>
        /// Gets or sets the currently selected file item in the file listing.
        /// </summary>
        [ObservableProperty]
        private FileItemInfo? _selectedFileItem;

        /// <summary>
        /// Gets or sets an invalid input or validation error message displayed inline when trying to commit a file selection.
        /// </summary>
        [ObservableProperty]
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Gets or sets the callback action invoked when saving is complete.
        /// </summary>
        public Action<string>? OnFileSelectedForSave { get; set; }

        /// <summary>
        /// Gets or sets the callback action invoked when opening is complete.
        /// </summary>
        public Action<string>? OnFileSelectedForOpen { get; set; }

        /// <summary>
        /// Gets or sets the callback action invoked when the custom dialog request needs to delegate to the native OS picker.
        /// </summary>
        public Action? OnNativeBrowseRequested { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDialogOverlayViewModel"/> class.
        /// </summary>
        public FileDialogOverlayViewModel()
        {
            InitializeDirectories();
        }

        private void InitializeDirectories()
        {
            AvailableDirectories.Clear();
            
            // All of these folders hang off the process working directory, which is not
            // necessarily where the executable lives.
            string appDir = Directory.GetCurrentDirectory();
            string projectsDir = Path.Combine(appDir, "projects");
            string examplesDir = Path.Combine(appDir, "examples");
            string myDocsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bastion Projects");

            // If any step throws, the directories added before it stay in the list.
            // SelectedDirectory is still set below, and RefreshFileList returns early when the
            // folder does not exist.
            try
            {
                Directory.CreateDirectory(projectsDir);
                AvailableDirectories.Add(projectsDir);

                if (Directory.Exists(examplesDir))
                {
                    AvailableDirectories.Add(examplesDir);
                }

                Directory.CreateDirectory(myDocsDir);
                AvailableDirectories.Add(myDocsDir);
            }
            catch
            {
                // Fallback safely
            }

            SelectedDirectory = projectsDir;
            // This refreshes again after the change handler has already listed the folder. Both
            // leave the same result.
            RefreshFileList();
        }

        /// <summary>
        /// Scans the currently selected directory path and populates <see cref="DirectoryFiles"/> with matching .json schematic sheets.
        /// </summary>
        public void RefreshFileList()
        {
            DirectoryFiles.Clear();
            // Any refresh, including one caused by a directory change, wipes a pending error
            // message.
            ErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(SelectedDirectory) || !Directory.Exists(SelectedDirectory))
            {
                return;
            }

            try
            {
                // The "*.json" pattern already matches every ".eda.json" file, so Distinct drops
                // the duplicates from the second search. The newest-first order is what
                // ShowOpenDialog relies on when it preselects index 0.
                var files = Directory.GetFiles(SelectedDirectory, "*.json")
                    .Concat(Directory.GetFiles(SelectedDirectory, "*.eda.json"))
                    .Distinct()
                    .OrderByDescending(f => File.GetLastWriteTime(f));

                foreach (var file in files)
                {
                    var info = new FileInfo(file);
                    // Files under 1024 bytes show in bytes, and anything larger shows in KB with
                    // one decimal. For example, 512 gives "512 B", 1536 gives "1.5 KB", and 5 MB
                    // gives "5120.0 KB".
                    string formattedSize = info.Length < 1024 ? $"{info.Length} B" : $"{(info.Length / 1024.0):F1} KB";
                    
                    DirectoryFiles.Add(new FileItemInfo
                    {
                        FileName = info.Name,
                        FullPath = info.FullName,
                        FormattedSize = formattedSize,
                        FormattedDate = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm")
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Error listing files: " + ex.Message;
            }
        }

        /// <summary>
        /// Shows the custom overlay file dialog in Save mode, sets the initial save file name, and opens the dialog overlay.
        /// </summary>
        /// <param name="currentPath">The current path of the schematic.</param>
        /// <param name="defaultName">The default file name to use.</param>
        public void ShowSaveDialog(string currentPath, string defaultName)
        {
            Mode = FileDialogMode.Save;
            Title = "Save Bastion Schematic Sheet";
            Subtitle = "Choose a file name and folder to save your circuit design";
            ErrorMessage = string.Empty;

            string name = Path.GetFileName(currentPath);
            // An empty name, or one starting with "sheet_", is replaced by defaultName.
            if (string.IsNullOrWhiteSpace(name) || name.StartsWith("sheet_"))
            {
                name = defaultName;
            }

            // Any name without a ".json" ending gets ".eda.json" appended, so "amp" becomes
            // "amp.eda.json", while "amp.json" is kept as it is.
            if (!name.EndsWith(".eda.json", StringComparison.OrdinalIgnoreCase) && 
                !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                name += ".eda.json";
            }

            FileName = name;

            // A bare file name has an empty directory part, so it falls through to the projects
            // folder.
            string? dir = string.IsNullOrWhiteSpace(currentPath) ? null : Path.GetDirectoryName(currentPath);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                if (!AvailableDirectories.Contains(dir))
                {
                    // Inserting at the front lists the schematic's own folder first. Contains
                    // compares strings exactly.
                    AvailableDirectories.Insert(0, dir);
                }
                SelectedDirectory = dir;
            }
            else
            {
                string defaultProjects = Path.Combine(Directory.GetCurrentDirectory(), "projects");
                Directory.CreateDirectory(defaultProjects);
                SelectedDirectory = defaultProjects;
            }

            // The SelectedDirectory change handler only refreshes when the path actually differs,
            // so this call is still needed to list files written since the last time the same
            // folder was shown.
            RefreshFileList();
            IsOpen = true;
        }

        /// <summary>
        /// Shows the custom overlay file dialog in Open mode, resets selections, and opens the dialog overlay.
        /// </summary>
        /// <param name="currentPath">The current path of the schematic to use as starting directory.</param>
        public void ShowOpenDialog(string currentPath)
        {
            Mode = FileDialogMode.Open;
            Title = "Open Bastion Schematic Sheet";
            Subtitle = "Select an existing circuit schematic sheet to load";
            ErrorMessage = string.Empty;

            string? dir = string.IsNullOrWhiteSpace(currentPath) ? null : Path.GetDirectoryName(currentPath);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                SelectedDirectory = dir;
            }
            else
            {
                string defaultProjects = Path.Combine(Directory.GetCurrentDirectory(), "projects");
                Directory.CreateDirectory(defaultProjects);
                SelectedDirectory = defaultProjects;
            }

            RefreshFileList();

            // Setting SelectedFileItem already copies its name into FileName through the change
            // handler, so the next line writes the same value.
            if (DirectoryFiles.Count > 0)
            {
                SelectedFileItem = DirectoryFiles[0];
                FileName = DirectoryFiles[0].FileName;
            }

            IsOpen = true;
        }

        /// <summary>
        /// Changes the target directory path for dialog interactions.
        /// </summary>
        /// <param name="dirPath">The directory path to change target to.</param>
        [RelayCommand]
        public void SelectDirectory(string dirPath)
        {
            // Paths that do not exist are ignored without any error message.
            if (Directory.Exists(dirPath))
            {
                SelectedDirectory = dirPath;
            }
        }

        /// <summary>
        /// Processes the Save or Open request with current file and directory parameters, verifying paths and invoking the matching callback.
        /// </summary>
        [RelayCommand]
        public void Commit()
        {
            if (string.IsNullOrWhiteSpace(FileName))
            {
                ErrorMessage = "Please specify a valid file name.";
                return;
            }

            // The whitespace check above guarantees that trimming leaves a non-empty name.
            string finalName = FileName.Trim();
            if (!finalName.EndsWith(".eda.json", StringComparison.OrdinalIgnoreCase) && 
                !finalName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                finalName += ".eda.json";
            }

            string dir = SelectedDirectory;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                dir = Path.Combine(Directory.GetCurrentDirectory(), "projects");
                Directory.CreateDirectory(dir);
            }

            // If the typed name is an absolute path, Path.Combine returns it unchanged and the
            // selected directory is ignored.
            string fullPath = Path.Combine(dir, finalName);

            // The dialog is closed before the callback runs. In Open mode a missing file sets it
            // back to open with the error, so bound views see it go false and then true.
            IsOpen = false;

            if (Mode == FileDialogMode.Save)
            {
                OnFileSelectedForSave?.Invoke(fullPath);
            }
            else
            {
                // Existence is checked only in Open mode. In Save mode an existing file is passed
                // on as is.
                if (File.Exists(fullPath))
                {
                    OnFileSelectedForOpen?.Invoke(fullPath);
                }
                else
                {
                    ErrorMessage = "File does not exist: " + finalName;
                    IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Closes and cancels the open dialog.
        /// </summary>
        [RelayCommand]
        public void Cancel()
        {
            IsOpen = false;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Triggers a transition to the native OS dialog window, acting as an escape fallback.
        /// </summary>
        [RelayCommand]
        public void TriggerNativeBrowse()
        {
            // The overlay is closed before the native picker is requested, and it is not reopened
            // here.
            IsOpen = false;
            OnNativeBrowseRequested?.Invoke();
        }

        /// <summary>
        /// Automatically handle changes to the target directory by reloading the listed files.
        /// </summary>
        /// <param name="value">The newly selected directory path.</param>
        partial void OnSelectedDirectoryChanged(string value)
        {
            RefreshFileList();
        }

        /// <summary>
        /// Handles selection changes in the file list to auto-fill the file name input box.
        /// </summary>
        /// <param name="value">The newly selected file info object.</param>
        partial void OnSelectedFileItemChanged(FileItemInfo? value)
        {
            // A null selection, as when the list is cleared, keeps whatever name was typed.
            if (value != null)
            {
                FileName = value.FileName;
            }
        }
    }
}
