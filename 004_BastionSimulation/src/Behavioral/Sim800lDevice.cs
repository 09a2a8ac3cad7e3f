using System.Text;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A SIM800L GSM modem on a UART. It starts auto-bauding: it stays silent until a line beginning
/// "AT" reaches it at the host's baud rate, and listens again after the rate changes. Then it
/// answers AT, ATE0/ATE1 (echo, on at start), AT+CPIN? (simPresent), AT+CSQ (signalDbm),
/// AT+CREG? (registered registrationDelayS after power-on, with a SIM and a signal above
/// −110 dBm), AT+COPS? (operator), AT+CMGF and AT+CMGS, whose "> " prompt takes the text up to
/// Ctrl-Z and sends it, answering +CMGS a couple of seconds later; anything else is ERROR.
///
/// Idle it draws 20 mA; while it transmits (the second before it registers, and while an SMS
/// goes out) it draws 2 A bursts, 577 µs in every 4.615 ms GSM frame, from its supply. A supply
/// that sags under 3.0 V on a burst resets it, as on the real module.
/// </summary>
public sealed class Sim800lDevice : SerialModuleDevice, ITelemetrySource
{
    public const double BurstAmps = 2.0, IdleAmps = 0.02, SmsSeconds = 2.0;
    private const double GsmFrame = 4.615e-3, Burst = 577e-6;

    private readonly StringBuilder _line = new();
    private bool _synced, _echo = true, _composing, _simPresent = true;
    private int _syncedBaud, _textMode, _messageRef;
    private double _poweredAt, _smsDoneAt = double.NaN, _signalDbm = -75, _delay = 6, _peakAmps;
    private string _operator = "";

    public int SmsSent { get; private set; }

    public bool Registered => Powered && _simPresent && _signalDbm > -110 && Now - _poweredAt >= _delay;

    protected override double MinVolts => 3.0;

    protected override double NominalVolts => 4.0;

    private bool Transmitting => Powered && (!double.IsNaN(_smsDoneAt)
        || (_simPresent && _signalDbm > -110 && Now - _poweredAt >= _delay - 1 && !Registered));

    /// <summary>A burst over the step, or its average when the step is longer than a burst.</summary>
    protected override double SupplyAmps(double dt)
    {
        if (!Transmitting) return IdleAmps;
        if (dt > Burst / 2) return IdleAmps + BurstAmps * Burst / GsmFrame;
        return Now % GsmFrame < Burst ? BurstAmps : IdleAmps;
    }

    public override void BeginFrame()
    {
        _peakAmps = 0;
        if (Component is null) return;
        _simPresent = MnaSolver.Flag(Component, "simPresent", true);
        _signalDbm = MnaSolver.Param(Component, "signalDbm", -75);
        _delay = MnaSolver.Param(Component, "registrationDelayS", 6);
        _operator = MnaSolver.Text(Component, "operator");
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (Powered) _peakAmps = Math.Max(_peakAmps, SupplyAmps(dt) / NominalVolts * SupplyVolts);
        if (Powered && Now >= _smsDoneAt)
        {
            _smsDoneAt = double.NaN;
            SmsSent++;
            Send($"\r\n+CMGS: {++_messageRef}\r\n\r\nOK\r\n");
        }
    }

    protected override void PoweredUp() => _poweredAt = Now;

    protected override void PoweredDown()
    {
        _synced = _composing = false;
        _echo = true;
        _textMode = 0;
        _line.Clear();
        _smsDoneAt = double.NaN;
    }

    public override void OnByteReceived(byte data)
    {
        if (!Powered) return;
        if (_syncedBaud != BaudRate) _synced = false;
        if (_composing)
        {
            if (_echo) Send([data]);
            if (data != 0x1A) return;
            _composing = false;
            if (Registered) _smsDoneAt = Now + SmsSeconds;
            else Send("\r\n+CMS ERROR: 331\r\n");
            return;
        }
        if (_synced && _echo) Send([data]);
        if (data == '\n') return;
        if (data != '\r') { _line.Append((char)data); return; }
        string line = _line.ToString().Trim();
        _line.Clear();
        if (!_synced)
        {
            // Auto-baud: the first "AT" at a rate locks the modem onto it.
            if (!line.StartsWith("AT", StringComparison.OrdinalIgnoreCase)) return;
            (_synced, _syncedBaud) = (true, BaudRate);
        }
        Command(line.ToUpperInvariant(), line);
    }

    private void Command(string cmd, string raw)
    {
        void Reply(string info) => Send(info.Length > 0 ? $"\r\n{info}\r\n\r\nOK\r\n" : "\r\nOK\r\n");
        int stat = Registered ? 1 : _simPresent ? 2 : 0;
        switch (cmd)
        {
            case "AT":
                Reply("");
                return;
            case "ATE0" or "ATE" or "ATE1":
                _echo = cmd == "ATE1";
                Reply("");
                return;
            case "AT+CPIN?":
                Send(_simPresent ? "\r\n+CPIN: READY\r\n\r\nOK\r\n" : "\r\n+CME ERROR: 10\r\n");
                return;
            case "AT+CSQ":
                int rssi = _signalDbm < -113 ? 99 : (int)Math.Clamp(Math.Round((_signalDbm + 113) / 2), 0, 31);
                Reply($"+CSQ: {rssi},0");
                return;
            case "AT+CREG?":
                Reply($"+CREG: 0,{stat}");
                return;
            case "AT+COPS?":
                Reply(Registered ? $"+COPS: 0,0,\"{_operator}\"" : "+COPS: 0");
                return;
            case "AT+CMGF?":
                Reply($"+CMGF: {_textMode}");
                return;
            case "AT+CMGF=0" or "AT+CMGF=1":
                _textMode = cmd[^1] - '0';
                Reply("");
                return;
        }
        if (cmd.StartsWith("AT+CMGS=", StringComparison.Ordinal) && raw.Length > 8)
        {
            _composing = true;
            Send("\r\n> ");
            return;
        }
        Send("\r\nERROR\r\n");
    }

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        telemetry[id + ".registered"] = Registered ? 1 : 0;
        telemetry[id + ".smsSent"] = SmsSent;
        telemetry[id + ".supplyAmps"] = _peakAmps;
    }
}
