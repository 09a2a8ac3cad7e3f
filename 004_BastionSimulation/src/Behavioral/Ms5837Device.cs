using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// An MS5837-30BA depth sensor on I2C (0x76), driven by commands: reset (0x1E), PROM read
/// (0xA0..0xAC: the CRC-4 and version word, then the calibration words C1..C6), convert D1
/// (pressure, 0x40..0x4A by oversampling 256..8192) or D2 (temperature, 0x50..0x5A), and ADC read
/// (0x00: the 24-bit result of the last conversion once it has finished, else 0; a second read
/// gives 0 too). The result is what the datasheet's first- and second-order compensation maps onto
/// the water pressure at the part's "depthM" (atmosphere plus ρ·g·depth with "waterDensity") and its
/// "tempC", as they stand when the conversion ends. Publishes "depthM" for the telemetry panel.
/// </summary>
public sealed class Ms5837Device : SensorDevice, II2cAddressAware, II2cWired, ITelemetrySource
{
    // The datasheet's example calibration words C1..C6.
    private const long C1 = 34982, C2 = 36352, C3 = 20328, C4 = 22354, C5 = 26646, C6 = 26146;
    private static readonly double[] ConvertSeconds = [0.56e-3, 1.1e-3, 2.17e-3, 4.32e-3, 8.61e-3, 17.2e-3];

    private readonly ushort[] _prom = new ushort[8];
    private readonly Queue<byte> _out = new();
    private bool _first;
    private bool _pressure;
    private int _adc;
    private double _convertUntil = double.NaN;

    public Ms5837Device()
    {
        _prom[0] = 0x1A << 5;
        long[] words = [C1, C2, C3, C4, C5, C6];
        for (int i = 0; i < 6; i++) _prom[i + 1] = (ushort)words[i];
        _prom[0] |= (ushort)(Crc4(_prom) << 12);
    }

    public int NodeSda { get; init; } = -1;
    public int NodeScl { get; init; } = -1;

    public byte I2cAddress => 0x76;

    /// <summary>The datasheet's CRC-4 over the PROM words, with the CRC nibble and the eighth word taken as 0.</summary>
    private static int Crc4(ushort[] prom)
    {
        uint rem = 0;
        for (int cnt = 0; cnt < 16; cnt++)
        {
            int word = cnt >> 1 == 0 ? prom[0] & 0x0FFF : cnt >> 1 == 7 ? 0 : prom[cnt >> 1];
            rem ^= (uint)(cnt % 2 == 1 ? word & 0xFF : word >> 8);
            for (int bit = 8; bit > 0; bit--) rem = (rem & 0x8000) != 0 ? rem << 1 ^ 0x3000 : rem << 1;
        }
        return (int)(rem >> 12 & 0xF);
    }

    /// <summary>The datasheet's compensation: temperature in 0.01 °C and pressure in 0.1 mbar.</summary>
    private static (long Temp, long Pressure) Compensate(long d1, long d2)
    {
        long dT = d2 - C5 * 256;
        long temp = 2000 + dT * C6 / 8388608;
        long off = C2 * 65536 + C4 * dT / 128;
        long sens = C1 * 32768 + C3 * dT / 256;
        long low = temp - 2000, veryLow = temp + 1500, ti, offi, sensi;
        if (temp < 2000)
        {
            ti = 3 * dT * dT / 8589934592;
            offi = 3 * low * low / 2;
            sensi = 5 * low * low / 8;
            if (temp < -1500) { offi += 7 * veryLow * veryLow; sensi += 4 * veryLow * veryLow; }
        }
        else
        {
            ti = 2 * dT * dT / 137438953472;
            offi = low * low / 16;
            sensi = 0;
        }
        return (temp - ti, (d1 * (sens - sensi) / 2097152 - (off - offi)) / 8192);
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (!(Now >= _convertUntil)) return;
        _convertUntil = double.NaN;
        int d2 = Search(d => Compensate(0, d).Temp, TemperatureC * 100, rising: true, bits: 24);
        if (!_pressure) { _adc = d2; return; }
        double pascal = 101325 + Quantity("waterDensity", 1025) * 9.80665 * Math.Max(0, Quantity("depthM", 0));
        _adc = Search(d => Compensate(d, d2).Pressure, pascal / 10, rising: true, bits: 24);
    }

    public bool Responds(byte address) => Powered && address == I2cAddress;

    public bool OnAddressed(byte address, bool read) => true;

    public void OnMasterAck(bool ack) { }

    public void OnStart() => _first = true;

    public void OnStop() { }

    public bool OnWrite(byte command)
    {
        if (!_first) return true;
        _first = false;
        _out.Clear();
        switch (command)
        {
            case 0x1E:
                _adc = 0;
                _convertUntil = double.NaN;
                break;
            case 0x00:
                foreach (int shift in new[] { 16, 8, 0 }) _out.Enqueue((byte)(_adc >> shift));
                _adc = 0;
                break;
            case >= 0xA0 and <= 0xAE when (command & 1) == 0:
                ushort word = _prom[(command - 0xA0) / 2];
                _out.Enqueue((byte)(word >> 8));
                _out.Enqueue((byte)word);
                break;
            case (>= 0x40 and <= 0x4A) or (>= 0x50 and <= 0x5A) when (command & 1) == 0:
                _pressure = command < 0x50;
                _adc = 0;
                _convertUntil = Now + ConvertSeconds[(command & 0x0F) / 2];
                break;
        }
        return true;
    }

    /// <summary>Bytes of the last ADC or PROM read; past them, or with nothing asked, the bus reads 0.</summary>
    public byte OnRead() => _out.TryDequeue(out byte b) ? b : (byte)0;

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry) => telemetry[id + ".depthM"] = Quantity("depthM", 0);
}
