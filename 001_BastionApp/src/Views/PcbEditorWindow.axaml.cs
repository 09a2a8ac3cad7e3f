/*
 * Hosts a PCB layout editor. The constructor builds a PcbEditSession from the flat design and
 * attaches it to the canvas. Canvas edits, window opening and toolbar actions all end in Refresh,
 * which redraws the status line, violation and note lists, undo/redo buttons and outline size
 * boxes from the session. Toolbar handlers go through Do, which applies one edit, refreshes and
 * hands focus back to the canvas. Only OnSave writes into the target schematic, through Commit.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Bastion.App.Controls;
using Bastion.Core.Models;
using Bastion.Core.Pcb;

namespace Bastion.App.Views;

/// <summary>Window around the visual PCB layout editor. It works on a copy of the
/// flat design and only writes back into the schematic when you press "Save to schematic".</summary>
public partial class PcbEditorWindow : Window
{
    /// <summary>
    /// These stay null when the parameterless constructor is used, so Refresh, Do, OnSave and
    /// OnExport return without doing anything.
    /// </summary>
    private readonly PcbEditSession? _session;
    private readonly SchematicDocument? _target;
    private readonly Action<string>? _report;

    public PcbEditorWindow() => InitializeComponent();

    public PcbEditorWindow(SchematicDocument flat, SchematicDocument target, Action<string>? report = null)
    {
        InitializeComponent();
        _target = target;
        _report = report;
        _session = new PcbEditSession(flat);
        var canvas = this.FindControl<PcbCanvas>("Canvas")!;
        canvas.Attach(_session);
        canvas.Edited += Refresh;
        // Fitting the view waits for Opened, so it runs after the window is shown rather than
        // inside the constructor.
        Opened += (_, _) => { canvas.FitView(); Refresh(); };
        Closing += (_, _) =>
        {
            // This only reports unsaved changes and does not cancel the close.
            if (_session.Dirty)
                _report?.Invoke("PCB layout editor closed with changes that were not stored in the schematic " +
                                "(use \"Save to schematic\").");
        };
        Refresh();
    }

    private void Refresh()
    {
        if (_session is null) return;
        var b = _session.Board;
        this.FindControl<TextBlock>("Status")!.Text =
            (_session.Selected is null ? "" : $"Selected {_session.Selected}. ") + _session.Summary;
        // The lists are capped at 200 violations and 100 notes, and an empty list shows a single
        // placeholder entry instead.
        this.FindControl<ListBox>("Violations")!.ItemsSource =
            b.Violations.Count == 0 ? (string[])["✓ no violations"]
                : b.Violations.Take(200).Select(v => $"{v.Kind}: {v.Message}").ToArray();
        this.FindControl<ListBox>("Notes")!.ItemsSource =
            b.Notes.Count == 0 ? (string[])["—"] : b.Notes.Take(100).ToArray();
        this.FindControl<Button>("UndoButton")!.IsEnabled = _session.CanUndo;
        this.FindControl<Button>("RedoButton")!.IsEnabled = _session.CanRedo;
        // The boxes are rewritten on every refresh, rounded to one decimal, so a width of 52.37
        // shows as 52.4 and any unapplied typed value is lost.
        this.FindControl<NumericUpDown>("WidthBox")!.Value = (decimal)Math.Round(b.Width, 1);
        this.FindControl<NumericUpDown>("HeightBox")!.Value = (decimal)Math.Round(b.Height, 1);
        Canvas.Refresh();
    }

    private void Do(Action<PcbEditSession> edit)
    {
        if (_session is null) return;
        edit(_session);
        Refresh();
        // Keep focus on the canvas so the shortcuts (R/L/Delete/Ctrl+Z) keep working.
        Canvas.Focus();
    }

    private void OnUndo(object? s, RoutedEventArgs e) => Do(x => x.Undo());
    private void OnRedo(object? s, RoutedEventArgs e) => Do(x => x.Redo());

    private void OnRotate(object? s, RoutedEventArgs e)
        => Do(x => { if (x.Selected is not null) x.Rotate(x.Selected, 90); });

    private void OnLock(object? s, RoutedEventArgs e)
        => Do(x => { if (x.Selected is not null) x.ToggleLock(x.Selected); });

    private void OnUnpin(object? s, RoutedEventArgs e)
        => Do(x => { if (x.Selected is not null) x.Unpin(x.Selected); });

    private void OnAutoPlace(object? s, RoutedEventArgs e) => Do(x => x.AutoPlace());

    private void OnRerouteAll(object? s, RoutedEventArgs e) => Do(x => x.RerouteAll());

    private void OnFitOutline(object? s, RoutedEventArgs e) => Do(x => x.FitOutline(3));

    private void OnSetOutline(object? s, RoutedEventArgs e)
        => Do(x =>
        {
            var w = (double)(this.FindControl<NumericUpDown>("WidthBox")!.Value ?? 0);
            var h = (double)(this.FindControl<NumericUpDown>("HeightBox")!.Value ?? 0);
            // A cleared box counts as 0, and any side under 10 is ignored without a message. The
            // following Refresh puts the current board size back into the boxes.
            if (w >= 10 && h >= 10) x.SetOutline(w, h);
        });

    private void OnSave(object? s, RoutedEventArgs e)
    {
        if (_session is null || _target is null) return;
        _session.Commit(_target);
        // The part count comes from the session board after the commit. The message reminds the
        // user that the sheet itself still has to be saved.
        _report?.Invoke($"PCB placement stored in the schematic ({_session.Board.Parts.Count} parts). " +
                        "Save the sheet to keep it in the file.");
        Refresh();
    }

    private void OnExport(object? s, RoutedEventArgs e)
    {
        if (_session is null) return;
        try
        {
            // Output goes to an exports folder under the process's current directory. The board
            // metadata name is passed through SafeName before it is used as the package name.
            var dir = Path.Combine(Directory.GetCurrentDirectory(), "exports");
            var (folder, archive) = GerberExporter.WritePackage(
                _session.Board, dir, GerberExporter.SafeName(_session.Doc.Metadata.Name));
            this.FindControl<TextBlock>("Status")!.Text =
                $"Exported {_session.Board.Parts.Count} parts: {folder} and {archive}";
            _report?.Invoke($"PCB exported from the layout editor: {archive}");
        }
        catch (Exception ex) { this.FindControl<TextBlock>("Status")!.Text = "Export failed: " + ex.Message; }
    }
}
