using System.Globalization;
using System.Text;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A NEO-6M GPS module: once a second it sends a $GPGGA and a $GPRMC sentence on its TX pin at its
/// baud rate, for the position the part's "latitude", "longitude" and "altitude" parameters give
/// (the stimulus the automation server sets), re-read every frame.
/// </summary>
public sealed class Neo6mGpsDevice : CircuitDevice, IUARTDevice, IUartWired, ITelemetrySource
{
    /// <summary>The altitude (m) without an "altitude" parameter.</summary>
    public const double DefaultAltitudeM = 10;

    private readonly Queue<(double Time, byte Data)> _out = new();
    private double _next = double.NaN, _latitude, _longitude, _altitude;

    public ComponentInstance? Component { get; init; }
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }
    public int NodeRx { get; init; } = -1;
    public int NodeTx { get; init; } = -1;
    public int BaudRate { get; set; } = 9600;
    public bool Powered { get; private set; }

    public override void BeginFrame()
    {
        if (Component is null) return;
        _latitude = MnaSolver.Param(Component, "latitude", 0);
        _longitude = MnaSolver.Param(Component, "longitude", 0);
        _altitude = MnaSolver.Param(Component, "altitude", DefaultAltitudeM);
    }

    public override void Stamp(double[,] A, double[] b, double dt) => StampConductance(A, NodeVcc, NodeGnd, 0.045 / 5.0);

    public override void UpdateState(double[] solution, double dt)
    {
        Powered = Volt(solution, NodeVcc) - Volt(solution, NodeGnd) > 2.7;
        if (!Powered) { _out.Clear(); _next = double.NaN; return; }
        if (double.IsNaN(_next)) _next = Now + 0.2;
        if (Now < _next) return;
        double at = _next, byteTime = 10.0 / Math.Max(300, BaudRate);
        foreach (byte c in Encoding.ASCII.GetBytes(Sentences(_next))) _out.Enqueue((at += byteTime, c));
        _next += 1.0;
    }

    /// <summary>GGA (fix, 8 satellites) and RMC for the time of day 12:00:00 plus the simulated time.</summary>
    private string Sentences(double t)
    {
        var ci = CultureInfo.InvariantCulture;
        var clock = TimeSpan.FromSeconds(43200 + Math.Floor(t));
        string time = clock.ToString(@"hhmmss", ci) + ".00";
        static string Angle(double v, int degDigits) => ((int)Math.Abs(v)).ToString(new string('0', degDigits), CultureInfo.InvariantCulture)
            + ((Math.Abs(v) - (int)Math.Abs(v)) * 60).ToString("00.0000", CultureInfo.InvariantCulture);
        string lat = Angle(_latitude, 2) + (_latitude >= 0 ? ",N" : ",S"), lon = Angle(_longitude, 3) + (_longitude >= 0 ? ",E" : ",W");
        return Nmea($"GPGGA,{time},{lat},{lon},1,08,0.9,{_altitude.ToString("0.0", ci)},M,0.0,M,,")
            + Nmea($"GPRMC,{time},A,{lat},{lon},0.00,0.00,010125,,,A");
    }

    private static string Nmea(string body)
    {
        byte sum = 0;
        foreach (char c in body) sum ^= (byte)c;
        return $"${body}*{sum:X2}\r\n";
    }

    public bool HasByteToSend => _out.Count > 0 && _out.Peek().Time <= Now;

    public byte GetNextByte() => _out.Dequeue().Data;

    /// <summary>UBX and NMEA configuration from the firmware is accepted and ignored.</summary>
    public void OnByteReceived(byte data) { }

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        telemetry[id + ".fix"] = Powered ? 1 : 0;
        telemetry[id + ".latitude"] = _latitude;
        telemetry[id + ".longitude"] = _longitude;
        telemetry[id + ".altitudeM"] = _altitude;
    }
}
