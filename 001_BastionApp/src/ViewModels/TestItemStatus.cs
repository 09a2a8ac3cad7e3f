namespace Bastion.App.ViewModels;

/// <summary>
/// Progress of one test runner row; a row starts Pending and ends Passed or Failed.
/// </summary>
public enum TestItemStatus
{
    Pending,
    Running,
    Passed,
    Failed
}
