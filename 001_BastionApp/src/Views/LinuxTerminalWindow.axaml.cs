using System;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Bastion.App.Controls;
using Bastion.App.Services;
using Bastion.Simulation.Engine;
using Bastion.Simulation.Mna;

namespace Bastion.App.Views;

/// <summary>
/// A terminal attached to a board's serial ports. The board is the one in the running circuit;
/// the serial line is chosen in the toolbar (a Duo has two: the console on UART 0 and hvc0 on UART 1).
/// </summary>
public partial class LinuxTerminalWindow : Window
{
    /// <summary>
    /// Null only when built by the parameterless constructor; Tick, OnCopyAll, OnClear, OnFit and
    /// OnInterrupt dereference it once a board is selected.
    /// </summary>
    private readonly UartCapture _capture;
    private readonly SimulationEngine _engine;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private bool _ready;

    public LinuxTerminalWindow() : this(new SimulationEngine(), null) { }  // XAML default ctor

    public LinuxTerminalWindow(SimulationEngine engine, UartCapture capture)
    {
        _engine = engine;
        _capture = capture;
        InitializeComponent(true);
        // Set after InitializeComponent so selection events raised while the XAML loads (PortBox
        // starts at index 0) do not run Tick before the window is built.
        _ready = true;

        var term = this.FindControl<TerminalView>("Terminal")!;
        term.InputBytes += bytes =>
        {
            if (Selected is { } s) _capture?.Send(s.device, s.uart, bytes);
        };
        _timer.Tick += (_, _) => Tick();
        Opened += (_, _) =>
        {
            FillMachines();
            _timer.Start();
            term.Focus();
        };
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// The serial line is PortBox's index, so the item order in the XAML has to match the UART
    /// numbers: 0 for the console, 1 for hvc0.
    /// </summary>
    private (string device, int uart)? Selected
    {
        get
        {
            var machine = (MachineBox.SelectedItem as string);
            return machine is null ? null : (machine, PortBox.SelectedIndex);
        }
    }

    /// <summary>The boards of the Linux family in the running circuit.</summary>
    private void FillMachines()
    {
        var boards = _capture?.LinuxMachines ?? Array.Empty<string>();
        MachineBox.ItemsSource = boards.ToList();
        if (boards.Count > 0) MachineBox.SelectedIndex = 0;
        Tick();
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_ready) Tick(true);
    }

    private void Tick(bool force = false)
    {
        var term = this.FindControl<TerminalView>("Terminal")!;
        var status = this.FindControl<TextBlock>("StatusText")!;
        // Also reached after the window is open when the circuit has no Linux board, so the screen
        // is detached and the status explains why.
        if (Selected is not var (device, uart))
        {
            term.Screen = null;
            status.Text = "No Linux board in the circuit. Place a Milk-V Duo or Duo S (os = linux), start "
                        + "the simulation (F5) and open this window again.";
            return;
        }

        var screen = _capture.GetScreen(device, uart);
        // Assigned only when the screen changes, so a 50 ms tick on the same board and line only
        // refreshes it.
        if (!ReferenceEquals(term.Screen, screen)) term.Screen = screen;
        term.Refresh();

        var board = _engine.Mcus.FirstOrDefault(m => string.Equals(m.Id, device, StringComparison.OrdinalIgnoreCase));
        var pending = _capture.PendingBytes(device, uart);
        status.Text = (board is null ? "board not in the running circuit" : board.Status)
                      + (pending > 0 ? $"  ·  {pending} typed bytes waiting" : "")
                      + (string.IsNullOrEmpty(screen.Title) ? "" : "  ·  " + screen.Title);
        // Only a selection change passes force, which gives focus back to the terminal after a
        // combo box took it.
        if (force) term.Focus();
    }

    private async void OnCopyAll(object? sender, RoutedEventArgs e)
    {
        if (Selected is not var (device, uart) || Clipboard is null) return;
        var text = _capture.GetScreen(device, uart).GetAllText();
        await Clipboard.SetTextAsync(text);
    }

    private void OnClear(object? sender, RoutedEventArgs e)
    {
        if (Selected is not var (device, uart)) return;
        var screen = _capture.GetScreen(device, uart);
        // Clears the screen, homes the cursor, then drops the scrollback, so Copy all returns
        // nothing older either.
        screen.Write("\x1b[2J\x1b[H\x1b[3J");
        Tick();
    }

    /// <summary>
    /// Resizes the view to the window and tells a shell on the board about the new size
    /// (<c>stty rows r cols c</c>), which is how a serial terminal learns the size it is attached to.
    /// </summary>
    private void OnFit(object? sender, RoutedEventArgs e)
    {
        if (Selected is not var (device, uart)) return;
        var term = this.FindControl<TerminalView>("Terminal")!;
        var scroll = this.FindControl<ScrollViewer>("TerminalScroll")!;
        var size = term.FitTo(scroll.Bounds.Size);
        // FitTo gives the columns and rows that fit. The text is typed
        // as input, so it only takes effect at a shell prompt.
        _capture.Send(device, uart, Encoding.ASCII.GetBytes($"stty rows {size.Rows} cols {size.Columns}\r"));
        term.Focus();
    }

    /// <summary>Sends Ctrl+C, an interrupt for the program in the foreground.</summary>
    private void OnInterrupt(object? sender, RoutedEventArgs e)
    {
        // Byte 3 is what Ctrl+C sends.
        if (Selected is { } s) _capture.Send(s.device, s.uart, new byte[] { 3 });
        this.FindControl<TerminalView>("Terminal")!.Focus();
    }
}
