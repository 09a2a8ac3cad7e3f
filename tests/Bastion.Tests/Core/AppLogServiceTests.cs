/*
 * Drives one AppLogService through each log level, its error event, level filtering, export to a
 * file and clearing, all in a single sequence, so the later assertions depend on every earlier
 * call.
 */
using Bastion.Core.Diagnostics;

namespace Bastion.Tests.Core;

public class AppLogServiceTests
{
    [Fact]
    public void Keeps_entries_by_level_raises_errors_and_exports_them()
    {
        var log = new AppLogService();
        var errors = new List<AppLogEntry>();
        log.ErrorOccurred += errors.Add;

        log.LogInfo("started", "App");
        log.LogWarning("slow step", "Engine");
        log.LogError("no convergence", new InvalidOperationException("singular"), "Solver", showDialog: true);
        log.LogError("quiet failure", null, "Solver", showDialog: false);
        log.LogFatal("crash", null, "AppDomain");
        // Raising the minimum level after five calls drops the Info entry that follows but keeps
        // the entries already stored.
        log.MinimumLevel = LogLevel.Warning;
        log.LogInfo("dropped");

        Assert.Equal([LogLevel.Info, LogLevel.Warning, LogLevel.Error, LogLevel.Error, LogLevel.Fatal], log.GetEntries().Select(e => e.Level));
        // Only the error logged with showDialog true and the fatal entry raise ErrorOccurred; the
        // quiet error is stored but not raised, and the exception's message is carried in
        // ExceptionDetails.
        Assert.Equal(["no convergence", "crash"], errors.Select(e => e.Message));
        Assert.Contains("singular", errors[0].ExceptionDetails);

        string path = Path.Combine(Path.GetTempPath(), $"bastion-log-{Guid.NewGuid():N}.txt");
        try
        {
            log.ExportLogsToFile(path);
            var lines = File.ReadAllText(path);
            // Exported lines follow the pattern [LEVEL] [source] message, with the level in upper
            // case.
            Assert.Contains("[WARNING] [Engine] slow step", lines);
            Assert.Contains("[FATAL] [AppDomain] crash", lines);
        }
        finally
        {
            File.Delete(path);
        }

        log.Clear();
        Assert.Empty(log.GetEntries());
    }
}
