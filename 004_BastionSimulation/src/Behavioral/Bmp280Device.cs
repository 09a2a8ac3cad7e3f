using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A Bosch BMP280 barometer on I2C, or on 4-wire SPI (SCK, SDI, SDO, CSB) once its CSB has been
/// pulled low. Chip id 0x58; the trimming words dig_T1..dig_P9 at 0x88..0x9F (the datasheet's
/// example part); ctrl_meas (0xF4: osrs_t, osrs_p, sleep/forced/normal mode), config (0xF5:
/// standby, IIR filter), status (0xF3: measuring) and the raw pressure and temperature at
/// 0xF7..0xFC. A forced conversion runs once and goes back to sleep; normal mode converts, waits
/// the standby time and converts again. Each conversion takes the part's "pressureHpa" and its
/// temperature (its "tempC", else the ambient temperature) as they stand then.
/// </summary>
public sealed class Bmp280Device : BarometerDevice, ISPIDevice, ISpiWired
{
    private const ushort T1 = 27504, P1 = 36477;
    private const short T2 = 26435, T3 = -1000, P2 = -10685, P3 = 3024, P4 = 2855, P5 = 140, P6 = -7, P7 = 15500, P8 = -14600, P9 = 6000;
    private static readonly double[] StandbySeconds = [0.0005, 0.0625, 0.125, 0.25, 0.5, 1, 2, 4];

    private double _measuringUntil = double.NaN, _nextCycle = double.NaN;
    private bool _spi, _selected, _control = true, _spiRead;
    private int _spiRegister;

    public int NodeCsb { get; init; } = -1;

    protected override byte ChipId => 0x58;

    public int NodeSck => NodeScl;
    public int NodeMosi => NodeSda;
    public int NodeCs => NodeCsb;
    public SpiMode Mode => SpiMode.Mode0;

    /// <summary>Once CSB has been low the chip stays on SPI until it loses power.</summary>
    public override bool Responds(byte address) => !_spi && base.Responds(address);

    protected override void PowerOn()
    {
        base.PowerOn();
        int[] words = [T1, T2, T3, P1, P2, P3, P4, P5, P6, P7, P8, P9];
        for (int i = 0; i < words.Length; i++)
        {
            Regs[0x88 + 2 * i] = (byte)words[i];
            Regs[0x89 + 2 * i] = (byte)(words[i] >> 8);
        }
        Regs[0xF7] = Regs[0xFA] = 0x80;
        _measuringUntil = _nextCycle = double.NaN;
    }

    protected override void PowerLost() => _spi = _selected = false;

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (!Powered) return;
        int mode = Regs[0xF4] & 3;
        if (Now >= _measuringUntil)
        {
            Convert();
            if (mode == 3) _nextCycle = _measuringUntil + StandbySeconds[Regs[0xF5] >> 5];
            else Regs[0xF4] &= 0xFC;
            _measuringUntil = double.NaN;
        }
        if (mode == 3 && double.IsNaN(_measuringUntil) && Now >= _nextCycle) _measuringUntil = Now + MeasureSeconds;
    }

    /// <summary>The datasheet's typical measurement time for the oversampling chosen.</summary>
    private double MeasureSeconds
    {
        get
        {
            int t = Samples(Regs[0xF4] >> 5), p = Samples(Regs[0xF4] >> 2 & 7);
            return (1 + 2 * t + (p > 0 ? 2 * p + 0.5 : 0)) * 1e-3;
        }
    }

    private void Convert()
    {
        int osrsT = Regs[0xF4] >> 5, osrsP = Regs[0xF4] >> 2 & 7, filter = Regs[0xF5] >> 2 & 7;
        int adcT = osrsT == 0 ? 0x80000 : FilteredT(Search(a => FineTemperature(a), TemperatureC * 5120, rising: true), osrsT, filter);
        int fine = FineTemperature(adcT);
        int adcP = osrsP == 0 ? 0x80000 : FilteredP(Search(a => PressureQ8(a, fine), PressurePa * 256, rising: false), osrsP, filter);
        Put20(0xF7, adcP);
        Put20(0xFA, adcT);
    }

    /// <summary>The datasheet's 32-bit temperature compensation: t_fine, of which °C = t_fine / 5120.</summary>
    private static int FineTemperature(int adcT)
    {
        int var1 = (((adcT >> 3) - (T1 << 1)) * T2) >> 11;
        int var2 = (((((adcT >> 4) - T1) * ((adcT >> 4) - T1)) >> 12) * T3) >> 14;
        return var1 + var2;
    }

    /// <summary>The datasheet's 64-bit pressure compensation: Pa in Q24.8.</summary>
    private static long PressureQ8(int adcP, int fine)
    {
        long var1 = (long)fine - 128000;
        long var2 = var1 * var1 * P6;
        var2 += (var1 * P5) << 17;
        var2 += (long)P4 << 35;
        var1 = ((var1 * var1 * P3) >> 8) + ((var1 * P2) << 12);
        var1 = (((1L << 47) + var1) * P1) >> 33;
        if (var1 == 0) return 0;
        long p = 1048576 - adcP;
        p = (((p << 31) - var2) * 3125) / var1;
        var1 = (P9 * (p >> 13) * (p >> 13)) >> 25;
        var2 = (P8 * p) >> 19;
        return ((p + var1 + var2) >> 8) + ((long)P7 << 4);
    }

    protected override byte ReadRegister(int register) => register == 0xF3
        ? (byte)(double.IsNaN(_measuringUntil) ? 0 : 0x08)
        : Regs[register];

    protected override void WriteRegister(int register, byte value)
    {
        switch (register)
        {
            case 0xE0 when value == 0xB6:
                PowerOn();
                break;
            case 0xF4:
                Regs[0xF4] = value;
                _measuringUntil = (value & 3) is 1 or 2 ? Now + MeasureSeconds : double.NaN;
                _nextCycle = (value & 3) == 3 ? Now : double.NaN;
                break;
            case 0xF5:
                Regs[0xF5] = value;
                break;
        }
    }

    // ---- SPI: a control byte (bit 7 = read, the register's low seven bits), then data ----------

    public void Select(bool active)
    {
        if (active) _spi = true;
        _selected = active;
        _control = true;
    }

    public byte TransferByte(byte mosi)
    {
        if (!_spi || !_selected || !Powered) return 0xFF;
        if (_control)
        {
            _control = false;
            _spiRead = (mosi & 0x80) != 0;
            _spiRegister = mosi | 0x80;
            return 0xFF;
        }
        if (_spiRead)
        {
            byte v = ReadRegister(_spiRegister);
            _spiRegister = (_spiRegister + 1) & 0xFF;
            return v;
        }
        WriteRegister(_spiRegister, mosi);
        _control = true;
        return 0xFF;
    }
}
