/*
 * Holds the fields shown by an error dialog and its commands: expanding details, copying a
 * plain-text report to the desktop clipboard, opening a console, and dismissing. Opening the
 * console and dismissing are passed to the owner through events rather than handled here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Input.Platform;
using System;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;

namespace Bastion.App.ViewModels
{
    public partial class ErrorDialogViewModel : ObservableObject
    {
        [ObservableProperty] private string _title = "An Error Occurred in Bastion";
        [ObservableProperty] private string _userFriendlyMessage = "Bastion intercepted an unexpected issue. Your open files and work session remain safely active.";
        [ObservableProperty] private string _source = "Application";
        [ObservableProperty] private string _exceptionType = "ApplicationException";
        [ObservableProperty] private string _errorMessage = "An unexpected error occurred.";
        [ObservableProperty] private string _stackTrace = string.Empty;
        
        public bool HasStackTrace => !string.IsNullOrWhiteSpace(StackTrace);

        /// <summary>
        /// Changing this also raises a change notification for DetailsArrow, which is computed from
        /// it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DetailsArrow))]
        private bool _isDetailsExpanded;

        public string DetailsArrow => IsDetailsExpanded ? "▼" : "▶";
        [ObservableProperty] private string _copyStatus = "Copy Details";

        public event Action? RequestClose;
        public event Action? RequestOpenConsole;

        [RelayCommand]
        private void ToggleDetails() => IsDetailsExpanded = !IsDetailsExpanded;

        [RelayCommand]
        private async Task CopyDetailsAsync()
        {
            try
            {
                // The report stamps the local time at the moment of copying, not when the error
                // occurred.
                string fullReport = $"BASTION ERROR REPORT\n" +
                                    $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                                    $"Source: {Source}\n" +
                                    $"Type: {ExceptionType}\n" +
                                    $"Message: {ErrorMessage}\n" +
                                    $"Stack Trace:\n{StackTrace}\n";

                // Copying only happens under a classic desktop lifetime with a main-window
                // clipboard; otherwise nothing is copied and CopyStatus keeps its text.
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                    desktop.MainWindow?.Clipboard != null)
                {
                    await desktop.MainWindow.Clipboard.SetTextAsync(fullReport);
                    CopyStatus = "Copied! ✓";
                }
            }
            catch
            {
                // Any exception while building or copying the report shows Copy Failed instead of
                // escaping the command.
                CopyStatus = "Copy Failed";
            }
        }

        [RelayCommand]
        private void OpenConsole()
        {
            // The console is requested before the close request is raised.
            RequestOpenConsole?.Invoke();
            RequestClose?.Invoke();
        }

        [RelayCommand]
        private void Dismiss() => RequestClose?.Invoke();
    }
}
