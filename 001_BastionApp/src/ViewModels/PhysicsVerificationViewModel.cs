/*
 * Runs PhysicsVerification.RunAll on a worker thread and passes the results to Apply, which
 * rebuilds the table rows and the pass-count summary on the UI thread. Apply also keeps the
 * results in _last, so BuildReport can later write them as plain text under the current summary
 * line. SummaryBrush is recomputed whenever HasResults or AllPassed changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Simulation.Verification;

namespace Bastion.App.ViewModels;

/// <summary>
/// Runs the simulator's physics verification checks and presents the results
/// as table rows, a summary line with a matching brush, and a text report.
/// </summary>
public partial class PhysicsVerificationViewModel : ObservableObject
{
    public ObservableCollection<VerificationRow> Rows { get; } = new();

    // Shows a prompt rather than reporting a pass before anything has been checked.
    [ObservableProperty] private string _summaryText = "Press Run to verify the simulator against analytic physics.";
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SummaryBrush))] private bool _allPassed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SummaryBrush))] private bool _hasResults;

    /// <summary>
    /// Stays empty until Apply runs, so a report built before then holds only the header and
    /// summary.
    /// </summary>
    private IReadOnlyList<PhysicsCheck> _last = Array.Empty<PhysicsCheck>();

    /// <summary>
    /// Grey is used until the first results arrive.
    /// </summary>
    public IBrush SummaryBrush => HasResults
        ? (AllPassed ? VerificationRow.PassBrushPublic : VerificationRow.FailBrushPublic)
        : new SolidColorBrush(Color.Parse("#9a9aa3"));

    [RelayCommand]
    public async Task RunAsync()
    {
        // A second run request while one is in progress returns at once instead of starting a
        // parallel run.
        if (IsRunning)
        {
            return;
        }

        IsRunning = true;
        SummaryText = "Running checks...";
        try
        {
            // RunAll works synchronously, so it runs off the UI thread and
            // the results are applied back on the UI thread.
            IReadOnlyList<PhysicsCheck> results = await Task.Run(PhysicsVerification.RunAll);
            Apply(results);
        }
        catch (Exception ex)
        {
            // On failure only the summary changes; the earlier rows and flags are kept.
            SummaryText = "Verification could not run: " + ex.Message;
        }
        finally
        {
            IsRunning = false;
        }
    }

    public void Apply(IReadOnlyList<PhysicsCheck> results)
    {
        // Assigned right away, even when the row update is posted to run later.
        _last = results;
        void Set()
        {
            Rows.Clear();
            foreach (PhysicsCheck r in results)
            {
                // When a check has an error, the measured column shows the error text and the
                // relative-error column shows "error".
                Rows.Add(new VerificationRow(
                    r.Category,
                    r.Name,
                    r.Law,
                    FormatValue(r.Expected, r.Unit),
                    r.Error ?? FormatValue(r.Measured, r.Unit),
                    r.Error != null ? "error" : r.RelativeError,
                    r.Passed));
            }

            int passed = results.Count(r => r.Passed);
            // With no results, 0 equals 0, so the summary reads "All 0 physics checks passed".
            AllPassed = passed == results.Count;
            HasResults = true;
            SummaryText = AllPassed
                ? $"All {results.Count} physics checks passed"
                : $"{passed} of {results.Count} checks passed - {results.Count - passed} FAILED";
        }

        // The bound collection and properties must change on the UI thread, so calls from other
        // threads queue Set there.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Set();
        }
        else
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(Set);
        }
    }

    private static string FormatValue(double v, string unit)
    {
        // Scientific form is used outside 0.001 to 1000: 1500 gives "1.5e+3", 0.0005 gives "5e-4",
        // 12.3456789 gives "12.34568" and 0 gives "0".
        string s = (Math.Abs(v) >= 1e3 || (Math.Abs(v) < 1e-3 && v != 0))
            ? v.ToString("0.###e+0", System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        return unit.Length == 0 ? s : s + " " + unit;
    }

    public string BuildReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Bastion Circuit Designer - physics verification report");
        sb.AppendLine(SummaryText);
        sb.AppendLine();
        foreach (PhysicsCheck c in _last)
        {
            // Unlike FormatValue, G6 here formats with the current culture; the category is
            // left-aligned in 16 characters.
            sb.AppendLine($"[{(c.Passed ? "PASS" : "FAIL")}] {c.Category,-16} {c.Name} | {c.Law} | expected {c.Expected:G6} {c.Unit}, measured {c.Measured:G6} ({c.RelativeError}) {c.Error}");
        }
        return sb.ToString();
    }
}
