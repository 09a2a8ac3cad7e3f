/*
 * Logs through both the App logging service and the Core store, then checks that one audit, one
 * error and one warning appear in both the log terminal and the console view models. It also
 * checks that the error raises ErrorOccurred.
 */
using Avalonia.Headless.XUnit;
using Bastion.App.Services;
using Bastion.App.ViewModels;
using CoreEntry = Bastion.Core.Diagnostics.AppLogEntry;
using Store = Bastion.Core.Diagnostics.AppLogService;

namespace Bastion.Tests.App;

public class AppLogTests
{
    [AvaloniaFact]
    public void Log_terminal_and_console_show_one_stream_with_audit_entries_and_error_dialogs()
    {
        // The logs are process-wide singletons, so a unique tag separates this test's entries from
        // those written by other tests.
        string tag = Guid.NewGuid().ToString("N");
        var dialogs = new List<CoreEntry>();
        Store.Instance.ErrorOccurred += dialogs.Add;
        try
        {
            AppLogService.LogAudit("snapshot " + tag);
            AppLogService.Instance.Error("Editor", "save failed " + tag);
            Store.Instance.LogWarning("store warning " + tag, "Engine");

            var terminal = new LogTerminalViewModel();
            terminal.SetFilter("Audit");
            Assert.Equal(["snapshot " + tag], terminal.FilteredEntries.Where(e => e.Message.EndsWith(tag)).Select(e => e.Message));
            terminal.SetFilter("Warning");
            Assert.Equal("Engine", Assert.Single(terminal.FilteredEntries, e => e.Message.EndsWith(tag)).Category);

            var console = new ConsoleViewModel { SearchText = tag };
            // The search finds all three tagged entries, whichever service logged them.
            Assert.Equal(3, console.DisplayEntries.Count);
            console.SelectedLevelFilter = "Error";
            Assert.Equal("Editor", Assert.Single(console.DisplayEntries).Source);
            Assert.Single(dialogs, e => e.Message == "save failed " + tag);
        }
        finally
        {
            // The handler is removed, so the singleton stops adding to the list after the test.
            Store.Instance.ErrorOccurred -= dialogs.Add;
        }
    }
}
