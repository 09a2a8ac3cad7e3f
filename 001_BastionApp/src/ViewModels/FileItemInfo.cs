/*
 * Plain data holder for a file's name, full path, and size and date already formatted as display
 * text.
 */
namespace Bastion.App.ViewModels
{
    public class FileItemInfo
    {
        public string FileName { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public string FormattedSize { get; set; } = string.Empty;
        public string FormattedDate { get; set; } = string.Empty;
    }
}
