namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A QMC5883L magnetometer on I2C (0x0D). In continuous mode (control 1, 0x09: oversampling,
/// range ±2 or ±8 gauss, rate 10..200 Hz, mode) it samples the earth's field at the rate chosen:
/// the part's "fieldUt" inclined "inclinationDeg" below the horizon, with the chip's X axis at
/// "headingDeg" clockwise from magnetic north, so atan2(Y, X) is the heading. X, Y, Z (little
/// endian at 0x00..0x05), status (0x06: DRDY, overflow, data skipped; reading data clears them),
/// the relative temperature (0x07), control 2 (0x0A: soft reset, pointer roll-over, DRDY pin
/// enable), SET/RESET period (0x0B) and the chip id (0x0D = 0xFF). DRDY goes high with new data.
/// </summary>
public sealed class Qmc5883lDevice : I2cRegisterDevice
{
    private static readonly double[] RateHz = [10, 50, 100, 200];

    private readonly byte[] _regs = new byte[14];
    private double _nextSample = double.NaN;

    public int NodeDrdy { get; init; } = -1;

    public override byte I2cAddress => 0x0D;

    protected override void PowerOn()
    {
        Array.Clear(_regs);
        _regs[0x0C] = 0x01;
        _regs[0x0D] = 0xFF;
        _nextSample = double.NaN;
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        base.Stamp(A, b, dt);
        StampDrive(A, b, NodeDrdy, (_regs[0x0A] & 1) == 0 && (_regs[0x06] & 1) != 0, 100);
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (!Powered || (_regs[0x09] & 3) != 1) { _nextSample = double.NaN; return; }
        if (double.IsNaN(_nextSample)) _nextSample = Now;
        if (Now < _nextSample) return;
        _nextSample += 1 / RateHz[_regs[0x09] >> 2 & 3];
        Sample();
    }

    private void Sample()
    {
        double lsbPerUt = (_regs[0x09] >> 4 & 3) == 1 ? 30 : 120;
        double field = Quantity("fieldUt", 48), inclination = Quantity("inclinationDeg", 60) * Math.PI / 180, heading = Quantity("headingDeg", 0) * Math.PI / 180;
        double horizontal = field * Math.Cos(inclination);
        double[] axes = [horizontal * Math.Cos(heading), horizontal * Math.Sin(heading), -field * Math.Sin(inclination)];
        byte status = (byte)(1 | (_regs[0x06] & 1) << 2);
        for (int i = 0; i < 3; i++)
        {
            double counts = Math.Round(axes[i] * lsbPerUt);
            if (counts is > short.MaxValue or < short.MinValue) status |= 2;
            short v = (short)Math.Clamp(counts, short.MinValue, short.MaxValue);
            _regs[2 * i] = (byte)v;
            _regs[2 * i + 1] = (byte)(v >> 8);
        }
        short t = (short)Math.Round(TemperatureC * 100);
        _regs[0x07] = (byte)t;
        _regs[0x08] = (byte)(t >> 8);
        _regs[0x06] = status;
    }

    protected override byte ReadRegister(int register)
    {
        if (register > 0x0D) return 0;
        byte v = _regs[register];
        if (register <= 0x05) _regs[0x06] &= 0x02;
        return v;
    }

    protected override void WriteRegister(int register, byte value)
    {
        if (register == 0x0A && (value & 0x80) != 0) PowerOn();
        else if (register is 0x09 or 0x0A or 0x0B) _regs[register] = value;
    }

    /// <summary>With roll-over on, a burst read wraps from the status register back to X.</summary>
    protected override int NextRegister(int register) => (_regs[0x0A] & 0x40) != 0 && register == 0x06 ? 0 : (register + 1) & 0xFF;
}
