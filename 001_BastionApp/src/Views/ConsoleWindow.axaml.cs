using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Bastion.App.ViewModels;
using System;

namespace Bastion.App.Views;

/// <summary>
/// Developer console window.
///
/// The window is a simple host: all state lives on <see cref="ConsoleViewModel"/>,
/// and the window wires auto-scroll behaviour that must run on the UI thread.
///
/// Auto-scroll: listens for new entries in DisplayEntries and schedules a scroll-to-end
/// on the UI thread so the ScrollViewer always stays at the bottom (chat-like behaviour).
/// The scroll is deferred on the UI thread because ScrollViewer.ScrollToEnd() must run
/// after layout.
/// </summary>
public partial class ConsoleWindow : Window
{
    private ConsoleViewModel? _vm;

    public ConsoleWindow()
    {
        InitializeComponent();

        _vm = new ConsoleViewModel();
        DataContext = _vm;

        AttachEvents();
    }

    public ConsoleWindow(ConsoleViewModel vm)
    {
        InitializeComponent();

        _vm = vm;
        DataContext = _vm;

        AttachEvents();
    }

    private void AttachEvents()
    {
        // Both constructors always assign a view model, so this guard only matters if the field is
        // cleared elsewhere.
        if (_vm == null) return;

        // Watch the display entries collection for new lines.
        _vm.DisplayEntries.CollectionChanged += OnEntriesChanged;

        // Wire Enter key in the command box → execute.
        var cmdBox = this.FindControl<TextBox>("CommandTextBox");
        // FindControl returns null if the XAML name changes, which silently disables Enter-to-run.
        if (cmdBox != null)
        {
            cmdBox.KeyDown += OnCommandKeyDown;
        }
    }

    private void OnEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only auto-scroll when new items were ADDED (not on filter rebuild / reset).
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) return;

        // ScrollToEnd must run after the item is laid out, so dispatch asynchronously.
        Dispatcher.UIThread.Post(() =>
        {
            // The lookup runs inside the posted callback, so a missing LogScrollViewer just skips
            // the scroll; nothing is cached between adds.
            var sv = this.FindControl<ScrollViewer>("LogScrollViewer");
            sv?.ScrollToEnd();
        });
    }

    private void OnCommandKeyDown(object? sender, KeyEventArgs e)
    {
        // The CanExecute check keeps Enter from running a command the Run button would also
        // refuse; only then is the key marked handled.
        if (e.Key == Key.Enter && _vm != null && _vm.ExecuteCommandCommand.CanExecute(null))
        {
            _vm.ExecuteCommandCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clean up event subscriptions when the window is closed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (_vm != null)
        {
            // Only the collection subscription is removed; the command box handler dies with the
            // window itself, while a view model passed in from outside may outlive it.
            _vm.DisplayEntries.CollectionChanged -= OnEntriesChanged;
        }
    }
}
