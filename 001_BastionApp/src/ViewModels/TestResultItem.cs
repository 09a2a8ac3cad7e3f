/*
 * Holds one test result row. Name and Category are plain properties, while Status, Details and
 * DurationMs raise change notifications through SetProperty, so a bound view updates while a test
 * runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bastion.App.ViewModels
{
    public class TestResultItem : ObservableObject
    {
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        
        private TestItemStatus _status;
        public TestItemStatus Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// A new item starts with this waiting text and with the default Status value until a run
        /// fills it in.
        /// </summary>
        private string _details = "Waiting to run...";
        public string Details
        {
            get => _details;
            set => SetProperty(ref _details, value);
        }

        private int _durationMs;
        public int DurationMs
        {
            get => _durationMs;
            set => SetProperty(ref _durationMs, value);
        }
    }
}
