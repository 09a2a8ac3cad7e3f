/*
 * Keeps a log of serial traffic with a UART bus, capped at 1000 entries, and renders it as one
 * console string. AttachBus moves the event subscriptions to a new bus. Send writes the input plus
 * the selected line ending to the bus. Bus line events and ReceiveLine add RX entries. Every entry
 * passes through AddEntry, which appends one formatted line to ConsoleOutput. Toggling timestamps
 * or hex view re-renders the whole text from Entries.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using Bastion.Simulation.Protocols;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bastion.App.ViewModels;

/// <summary>
/// Serial port terminal emulator view model.
/// Allows interactive communication with simulated UART peripherals.
///
/// Features:
/// - Send text commands to the attached UART bus
/// - Configurable baud rate
/// - ASCII and HEX display modes
/// - Timestamped log of all TX/RX traffic
/// - Auto-scroll toggle
/// - Clear buffer
/// - Line ending selection (CR, LF, CRLF)
/// </summary>
public partial class SerialMonitorViewModel : ObservableObject
{
    /// <summary>
    /// Source for RebuildConsoleOutput; AddEntry drops the oldest entry once the count passes 1000.
    /// </summary>
    public ObservableCollection<SerialLogEntry> Entries { get; }
        = new ObservableCollection<SerialLogEntry>();

    [ObservableProperty]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private int _selectedBaudRate = 115200;

    /// <summary>
    /// Send compares this string exactly against the cases below, so "None" or any unmatched value
    /// appends no line ending.
    /// </summary>
    [ObservableProperty]
    private string _selectedLineEnding = "CRLF (\\r\\n)";

    [ObservableProperty]
    private bool _showTimestamps = true;

    [ObservableProperty]
    private bool _hexView = false;

    [ObservableProperty]
    private bool _autoScroll = true;

    /// <summary>
    /// Grows by one line per AddEntry and is rebuilt from Entries only when ShowTimestamps or
    /// HexView changes.
    /// </summary>
    [ObservableProperty]
    private string _consoleOutput = string.Empty;

    [ObservableProperty]
    private int _txBytesCount = 0;

    [ObservableProperty]
    private int _rxBytesCount = 0;

    public int[] AvailableBaudRates { get; } = { 9600, 19200, 38400, 57600, 115200, 230400 };
    public string[] AvailableLineEndings { get; } = { "None", "LF (\\n)", "CR (\\r)", "CRLF (\\r\\n)" };

    private UartBus? _attachedBus;

    /// <summary>
    /// The bus's 115200 is then replaced by SelectedBaudRate inside AttachBus.
    /// </summary>
    public SerialMonitorViewModel()
    {
        // Create a default UART bus
        AttachBus(new UartBus(115200));
    }

    /// <summary>
    /// Attach this monitor to an existing UART bus for bi-directional communication.
    /// </summary>
    public void AttachBus(UartBus bus)
    {
        // Unsubscribing from the previous bus keeps its events from still reaching this monitor.
        if (_attachedBus != null)
        {
            _attachedBus.ByteReceived -= OnByteReceived;
            _attachedBus.ByteTransmitted -= OnByteTransmitted;
            _attachedBus.LineReceived -= OnLineReceived;
        }

        _attachedBus = bus;
        // The new bus takes the monitor's selected rate, overriding its own.
        _attachedBus.BaudRate = SelectedBaudRate;
        _attachedBus.ByteReceived += OnByteReceived;
        _attachedBus.ByteTransmitted += OnByteTransmitted;
        _attachedBus.LineReceived += OnLineReceived;
    }

    [RelayCommand]
    public void Send()
    {
        // Empty input or no bus means nothing is sent, counted or logged.
        if (string.IsNullOrEmpty(InputText) || _attachedBus == null) return;

        string data = InputText;

        // Append line ending
        switch (SelectedLineEnding)
        {
            case "LF (\\n)": data += "\n"; break;
            case "CR (\\r)": data += "\r"; break;
            case "CRLF (\\r\\n)": data += "\r\n"; break;
        }

        _attachedBus.WriteString(data);
        // Counts characters including the line ending, so "AT" with CRLF adds 4.
        TxBytesCount += data.Length;
        // The logged text omits the line ending but the hex includes it: "AT" with CRLF shows "41
        // 54 0D 0A".
        AddEntry(new SerialLogEntry(DateTime.Now, IsTx: true, InputText, ToHex(System.Text.Encoding.UTF8.GetBytes(data))));

        InputText = string.Empty;
    }

    [RelayCommand]
    public void Clear()
    {
        // The attached bus and its subscriptions stay in place.
        Entries.Clear();
        ConsoleOutput = string.Empty;
        TxBytesCount = 0;
        RxBytesCount = 0;
    }

    /// <summary>
    /// Inject a received line from external source (e.g., simulated peripheral responding).
    /// </summary>
    public void ReceiveLine(string line, string source)
    {
        // Adds the line length plus one, so "OK" adds 3; the entry is added on the calling thread,
        // without the dispatcher post used by OnLineReceived.
        RxBytesCount += line.Length + 1;
        AddEntry(new SerialLogEntry(DateTime.Now, IsTx: false, line,
            ToHex(System.Text.Encoding.UTF8.GetBytes(line))));
    }

    private void OnByteReceived(byte b)
    {
        RxBytesCount++;
    }

    private void OnByteTransmitted(byte b)
    {
        // already handled in Send
    }

    private void OnLineReceived(string line)
    {
        // Posting to the Avalonia UI thread makes the entry appear after this handler returns, not
        // during it.
        Dispatcher.UIThread.Post(() =>
        {
            AddEntry(new SerialLogEntry(DateTime.Now, IsTx: false, line,
                ToHex(System.Text.Encoding.UTF8.GetBytes(line))));
        });
    }

    private void AddEntry(SerialLogEntry entry)
    {
        Entries.Add(entry);
        // Keep last 1000 entries
        if (Entries.Count > 1000)
            Entries.RemoveAt(0);

        // Update console text buffer
        var line = FormatEntry(entry);
        ConsoleOutput = ConsoleOutput + line + "\n";
    }

    private void RebuildConsoleOutput()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var e in Entries)
        {
            sb.AppendLine(FormatEntry(e));
        }
        ConsoleOutput = sb.ToString();
    }

    private string FormatEntry(SerialLogEntry entry)
    {
        var sb = new System.Text.StringBuilder();
        // With timestamps off and hex off, a received "OK" renders as "RX << OK".
        if (ShowTimestamps)
            sb.Append($"[{entry.Timestamp:HH:mm:ss.fff}] ");
        sb.Append(entry.IsTx ? "TX >> " : "RX << ");
        if (HexView)
            sb.Append(entry.HexRepresentation);
        else
            sb.Append(entry.Text);
        return sb.ToString();
    }

    private static string ToHex(byte[] bytes)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var b in bytes)
            sb.Append($"{b:X2} ");
        // Each byte becomes two uppercase hex digits, with single spaces between them: {0x0D,
        // 0x0A} gives "0D 0A". An empty array gives an empty string.
        return sb.ToString().TrimEnd();
    }

    partial void OnSelectedBaudRateChanged(int value)
    {
        // Generated change hook; the new rate is pushed to the bus immediately.
        if (_attachedBus != null)
            _attachedBus.BaudRate = value;
    }

    partial void OnShowTimestampsChanged(bool value)
    {
        // Every existing line is reformatted, so past entries also gain or lose their timestamps.
        RebuildConsoleOutput();
    }

    partial void OnHexViewChanged(bool value)
    {
        RebuildConsoleOutput();
    }
}
