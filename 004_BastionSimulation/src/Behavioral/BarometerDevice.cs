namespace Bastion.Simulation.Behavioral;

/// <summary>
/// What the Bosch barometers (BMP280, BME680) share: a register file on I2C at 0x76, or 0x77 with
/// SDO high, written in register/data pairs; the chip id at 0xD0 and the soft reset (0xB6 to 0xE0);
/// trimming words fixed in the chip, which the firmware reads to turn the raw conversions back into
/// °C and Pa; and the IIR filter and oversampling that decide how many of the 20 raw bits count.
/// A conversion turns the part's quantities as they stand then into the raw values that the
/// datasheet's compensation maps back onto them.
/// </summary>
public abstract class BarometerDevice : I2cRegisterDevice
{
    protected readonly byte[] Regs = new byte[256];
    private double _filterT = double.NaN, _filterP = double.NaN;

    public int NodeSdo { get; init; } = -1;
    public bool SdoHigh { get; private set; }

    public override byte I2cAddress => (byte)(SdoHigh ? 0x77 : 0x76);

    protected override bool PairedWrites => true;

    protected abstract byte ChipId { get; }

    /// <summary>The pressure it sits in, Pa: its "pressureHpa", else the standard atmosphere.</summary>
    protected double PressurePa => Quantity("pressureHpa", 1013.25) * 100;

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        SdoHigh = IsHigh(solution, NodeSdo);
    }

    protected override void PowerOn()
    {
        Array.Clear(Regs);
        Regs[0xD0] = ChipId;
        _filterT = _filterP = double.NaN;
    }

    protected override byte ReadRegister(int register) => Regs[register];

    /// <summary>Samples taken at an oversampling setting (0 skips the measurement).</summary>
    protected static int Samples(int osrs) => osrs == 0 ? 0 : 1 << Math.Min(osrs - 1, 4);

    /// <summary>Puts a 20-bit conversion into its MSB, LSB and XLSB (bits 7..4) registers.</summary>
    protected void Put20(int msbRegister, int value)
    {
        Regs[msbRegister] = (byte)(value >> 12);
        Regs[msbRegister + 1] = (byte)(value >> 4);
        Regs[msbRegister + 2] = (byte)(value << 4);
    }

    /// <summary>Temperature and pressure through the IIR filter (coefficient 2^filter) and cut to the resolution of the oversampling.</summary>
    protected int FilteredT(int raw, int osrs, int filter) => Filtered(ref _filterT, raw, osrs, filter);

    protected int FilteredP(int raw, int osrs, int filter) => Filtered(ref _filterP, raw, osrs, filter);

    private static int Filtered(ref double state, int raw, int osrs, int filter)
    {
        int coefficient = filter == 0 ? 1 : 1 << Math.Min(filter, 4);
        state = double.IsNaN(state) ? raw : (state * (coefficient - 1) + raw) / coefficient;
        int bits = filter > 0 ? 20 : 15 + Math.Min(osrs, 5);
        return (int)Math.Round(state) & ~((1 << (20 - bits)) - 1);
    }
}
