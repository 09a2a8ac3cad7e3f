using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Bastion.Simulation;
using Bastion.Simulation.Instruments;

namespace Bastion.App.ViewModels;

/// <summary>
/// Represents configuration for a single logic analyzer channel.
/// </summary>
public record ChannelConfig(int Index, string Name, string ColorHex, bool IsEnabled = true);

/// <summary>
/// ViewModel driving the dynamic Logic Analyzer panel.
/// </summary>
public partial class LogicAnalyzerViewModel : ObservableObject
{
    [ObservableProperty]
    private string _selectedSampleRate = "200 MS/s";

    [ObservableProperty]
    private ProtocolDecoderType _selectedDecoder = ProtocolDecoderType.None;

    [ObservableProperty]
    private string _triggerMode = "Auto (no trigger)";

    [ObservableProperty]
    private double _cursorAUs = 10.0;

    [ObservableProperty]
    private double _cursorBUs = 90.0;

    [ObservableProperty]
    private double _zoomScale = 1.0;

    [ObservableProperty]
    private double _panOffsetUs = 0.0;

    /// <summary>Whether the view shows the latest window of the capture; a pan fixes it at PanOffsetUs.</summary>
    [ObservableProperty]
    private bool _followLatest = true;

    [ObservableProperty]
    private int _capturedSamplesCount = 0;

    [ObservableProperty]
    private int _decodedPacketsCount = 0;

    /// <summary>
    /// Underlying core logic analyzer model.
    /// </summary>
    public LogicAnalyzer Analyzer { get; }

    /// <summary>
    /// Delta time between cursor A and cursor B in microseconds.
    /// </summary>
    public double DeltaTimeUs => Math.Abs(CursorBUs - CursorAUs);

    /// <summary>
    /// Delta time formatted for readout (e.g., "80.5 µs" or "1.25 ms").
    /// </summary>
    public string DeltaTimeFormatted
    {
        get
        {
            double dt = DeltaTimeUs;
            // Switches to milliseconds from 1000 µs up, so 1250 µs shows as "1.250 ms" and 80.5 µs
            // as "80.50 µs".
            return dt >= 1000.0 ? $"{dt / 1000.0:F3} ms" : $"{dt:F2} µs";
        }
    }

    /// <summary>
    /// Frequency calculated from delta time between cursors (e.g., "12.42 kHz").
    /// </summary>
    public string FrequencyFormatted
    {
        get
        {
            double dt = DeltaTimeUs;
            // The negated comparison also sends NaN to "0 Hz"; any gap of 1 ns or less reads as
            // zero instead of a huge frequency.
            if (!(dt > 0.001)) return "0 Hz";

            // Delta is in microseconds, so 1e6 / dt gives hertz: 80 µs between cursors reads
            // "12500.0 Hz".
            double freqHz = 1_000_000.0 / dt;
            return $"{freqHz:F1} Hz";
        }
    }

    /// <summary>
    /// Active channel configurations.
    /// </summary>
    public ObservableCollection<ChannelConfig> Channels { get; }

    /// <summary>
    /// Supported sampling rates list.
    /// </summary>
    public string[] AvailableSampleRates { get; } =
    [
        "50 MS/s",
        "100 MS/s",
        "200 MS/s",
        "500 MS/s",
        "1 GS/s"
    ];

    /// <summary>
    /// Supported protocol decoders.
    /// </summary>
    public ProtocolDecoderType[] AvailableDecoders { get; } = Enum.GetValues<ProtocolDecoderType>();

    /// <summary>
    /// Trigger modes.
    /// </summary>
    public string[] AvailableTriggers { get; } =
    [
        "Auto (no trigger)",
        "Normal (wait for edge)",
        "Single Shot"
    ];

    /// <summary>The tap that fills <see cref="Analyzer"/>; the App hands it the live engine.</summary>
    public Analog.AnalogSimulationEngine Source { get; }

    /// <summary>The workbench creates the panel before its engine exists.</summary>
    public LogicAnalyzerViewModel() : this(new Analog.AnalogSimulationEngine()) { }

    /// <summary>
    /// Initializes a Logic Analyzer ViewModel linked to an analog simulation engine.
    /// </summary>
    public LogicAnalyzerViewModel(Analog.AnalogSimulationEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        Source = engine;
        Analyzer = engine.LogicAnalyzer;

        // Default channels: SCL (Chan 0), SDA (Chan 1), GPIO_7 (Chan 2), GPIO_8 (Chan 3)
        Channels = new ObservableCollection<ChannelConfig>
        {
            new ChannelConfig(0, "SCL (GPIO_18)", "#00D1FF", true),
            new ChannelConfig(1, "SDA (GPIO_19)", "#FF007F", true),
            new ChannelConfig(2, "GPIO_7", "#00FF88", false),
            new ChannelConfig(3, "GPIO_8", "#FFAA00", false)
        };

        Analyzer.WaveformUpdated += OnWaveformUpdated;
    }

    /// <summary>
    /// Updates statistics and property notifications after waveform changes.
    /// </summary>
    private void OnWaveformUpdated()
    {
        // The waveform event may be raised off the UI thread, so counts and readout notifications
        // are marshalled to the dispatcher before bound properties change.
        Dispatcher.UIThread.Post(() =>
        {
            CapturedSamplesCount = Analyzer.Samples.Count;
            DecodedPacketsCount = Analyzer.DecodedPackets.Count;

            // The cursor readouts are computed properties with no backing field, so they are
            // re-announced by hand.
            OnPropertyChanged(nameof(DeltaTimeUs));
            OnPropertyChanged(nameof(DeltaTimeFormatted));
            OnPropertyChanged(nameof(FrequencyFormatted));
        });
    }

    [RelayCommand]
    public void Clear()
    {
        Analyzer.Clear();
        CapturedSamplesCount = 0;
        DecodedPacketsCount = 0;
    }

    [RelayCommand]
    public void ZoomIn()
    {
        // Each step multiplies by 1.5 and is held within 0.1x to 50x; repeated presses stop at the
        // bound rather than growing without limit.
        ZoomScale = Math.Clamp(ZoomScale * 1.5, 0.1, 50.0);
    }

    [RelayCommand]
    public void ZoomOut()
    {
        ZoomScale = Math.Clamp(ZoomScale / 1.5, 0.1, 50.0);
    }

    [RelayCommand]
    public void ResetView()
    {
        ZoomScale = 1.0;
        PanOffsetUs = 0.0;
        FollowLatest = true;
    }

    /// <summary>
    /// The time a waveform area <paramref name="widthPx"/> wide shows: its start and the µs one
    /// pixel spans. At zoom 1 one sample spacing (at least 1 µs) takes 10 px, so the live capture
    /// (a sample a frame) shows about a hundred frames and the test burst its microseconds.
    /// </summary>
    public (double StartUs, double UsPerPixel) View(double widthPx)
    {
        var s = Analyzer.Samples;
        double spacing = s.Count > 1 ? Math.Max(1.0, (s[^1].TimeUs - s[0].TimeUs) / (s.Count - 1)) : 1.0;
        double usPerPixel = spacing / (10.0 * ZoomScale);
        double start = FollowLatest ? Math.Max(0, s.Count > 0 ? s[^1].TimeUs - widthPx * usPerPixel : 0) : PanOffsetUs;
        return (start, usPerPixel);
    }

    /// <summary>
    /// Fills the analyzer with a synthetic I2C transfer (address byte, data byte)
    /// on channel 0 (SCL) and channel 1 (SDA).
    /// </summary>
    [RelayCommand]
    public void GenerateSampleBurst()
    {
        Analyzer.Clear();
        double timeUs = 0.0;

        void AddPoint(bool scl, bool sda, double durationUs)
        {
            // Bit 0 carries SCL (channel 0) and bit 1 carries SDA (channel 1), matching the
            // default channel order.
            byte levels = (byte)((scl ? 1 : 0) | (sda ? 2 : 0));
            Analyzer.AddSample(timeUs, levels);
            // Each point's time is the sum of all earlier durations, so calls must stay in bus
            // order.
            timeUs += durationUs;
        }

        double halfBitUs = 2.5;

        // Idle, then START (SDA falls while SCL is high)
        AddPoint(true, true, 10.0);
        // SDA falls while SCL stays high, which is the START condition; holding it 3 µs precedes
        // the first clock low.
        AddPoint(true, false, 3.0);

        byte addressByte = 0x78;
        // Bits go out most significant first; each bit is a 2.5 µs low half then a 2.5 µs high
        // half, so one byte spans 40 µs.
        for (int bit = 7; bit >= 0; bit--)
        {
            bool level = ((addressByte >> bit) & 1) != 0;
            AddPoint(false, level, halfBitUs);
            AddPoint(true, level, halfBitUs);
        }

        // ACK
        AddPoint(false, false, halfBitUs);
        AddPoint(true, false, halfBitUs);

        byte dataByte = 0x80;
        for (int bit = 7; bit >= 0; bit--)
        {
            bool level = ((dataByte >> bit) & 1) != 0;
            AddPoint(false, level, halfBitUs);
            AddPoint(true, level, halfBitUs);
        }

        // ACK
        AddPoint(false, false, halfBitUs);
        AddPoint(true, false, halfBitUs);

        // STOP (SDA rises while SCL is high), then idle
        AddPoint(false, false, 2.0);
        // SCL rises with SDA still low so that SDA rising in the next step, while SCL is high,
        // forms STOP.
        AddPoint(true, false, 3.0);
        AddPoint(true, true, 10.0);

        // Samples were replaced, so decoded packets must be rebuilt before counts are published.
        Analyzer.RunActiveDecoder();
        OnWaveformUpdated();
    }

    partial void OnSelectedDecoderChanged(ProtocolDecoderType value)
    {
        Analyzer.ActiveDecoder = value;
        // Changing the decoder re-decodes the existing capture immediately rather than waiting for
        // new samples.
        Analyzer.RunActiveDecoder();
        OnWaveformUpdated();
    }

    partial void OnCursorAUsChanged(double value)
    {
        // The core model keeps its own cursor copy, so both sides are updated before the readouts
        // are refreshed.
        Analyzer.CursorAUs = value;
        OnPropertyChanged(nameof(DeltaTimeUs));
        OnPropertyChanged(nameof(DeltaTimeFormatted));
        OnPropertyChanged(nameof(FrequencyFormatted));
    }

    partial void OnCursorBUsChanged(double value)
    {
        Analyzer.CursorBUs = value;
        OnPropertyChanged(nameof(DeltaTimeUs));
        OnPropertyChanged(nameof(DeltaTimeFormatted));
        OnPropertyChanged(nameof(FrequencyFormatted));
    }
}
