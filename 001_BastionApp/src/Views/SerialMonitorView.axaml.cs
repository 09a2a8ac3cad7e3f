/*
 * Shows the view model's ConsoleOutput in the Output editor with log highlighting, follows
 * data-context changes and scrolls to the end after each update.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Bastion.App.Services;
using Bastion.App.ViewModels;
using System.ComponentModel;

namespace Bastion.App.Views;

public partial class SerialMonitorView : UserControl
{
    private SerialMonitorViewModel? _vm;

    public SerialMonitorView()
    {
        InitializeComponent();

        // Highlight the interleaved RX / TX stream — same scheme as
        // the other log-style panels.
        Output.SyntaxHighlighting = CodeHighlighting.Log;

        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the old view model first, so a replaced context stops pushing
            // updates into this view.
            if (_vm is not null) _vm.PropertyChanged -= OnChanged;
            _vm = DataContext as SerialMonitorViewModel;
            if (_vm is not null)
            {
                _vm.PropertyChanged += OnChanged;
                Pull();
            }
        };
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SerialMonitorViewModel.ConsoleOutput))
        {
            // Posting keeps the Text update on the UI thread, whichever thread raised
            // PropertyChanged.
            Dispatcher.UIThread.Post(Pull);
        }
    }

    private void Pull()
    {
        if (_vm is null) return;

        var incoming = _vm.ConsoleOutput ?? string.Empty;
        // Skips reassigning identical text, which avoids a needless reset and scroll.
        if (Output.Text == incoming) return;

        Output.Text = incoming;
        // Background priority lets the editor lay out the new text before it scrolls to the last
        // line.
        Dispatcher.UIThread.Post(() =>
        {
            if (Output.Document is not null && Output.Document.LineCount > 0)
                Output.ScrollToLine(Output.Document.LineCount);
        }, DispatcherPriority.Background);
    }
}
