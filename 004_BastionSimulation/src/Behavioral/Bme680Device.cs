namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A Bosch BME680 on I2C: temperature, pressure, humidity and the resistance of its heated gas
/// plate. Chip id 0x61; trimming words par_t*, par_p*, par_h* in the two blocks at 0x8A..0xA0 and
/// 0xE1..0xEE; ctrl_hum (0x72), ctrl_meas (0x74: oversampling, forced mode), config (0x75: IIR
/// filter), the heater profiles (res_heat_x, gas_wait_x) with ctrl_gas_0/1 (heater off, run_gas,
/// profile); meas_status_0 (0x1D) and the raw data at 0x1F..0x2B. A forced measurement takes the
/// part's "tempC" (else the ambient temperature), "pressureHpa", "humidityPct" and "gasOhms" as they
/// stand then, and goes back to sleep.
/// </summary>
public sealed class Bme680Device : BarometerDevice
{
    private const int T1 = 26153, T2 = 26359, T3 = 3;
    private const int P1 = 36232, P2 = -10444, P3 = 88, P4 = 6896, P5 = -108, P6 = 30, P7 = 35, P8 = -3234, P9 = -1622, P10 = 30;
    private const int H1 = 770, H2 = 1008, H3 = 0, H4 = 45, H5 = 20, H6 = 120, H7 = -100;
    private static readonly double[] GasRangeFactor = [1, 1, 1, 1, 1, 0.99, 1, 0.992, 1, 1, 0.998, 0.995, 1, 0.99, 1, 1];
    private static readonly double[] GasRangeOhms = [8000000, 4000000, 2000000, 1000000, 499500.4995, 248262.1648, 125000, 63004.03226, 31281.28128, 15625, 7812.5, 3906.25, 1953.125, 976.5625, 488.28125, 244.140625];

    private double _measuringUntil = double.NaN;

    protected override byte ChipId => 0x61;

    protected override void PowerOn()
    {
        base.PowerOn();
        void Word(int lsb, int v) { Regs[lsb] = (byte)v; Regs[lsb + 1] = (byte)(v >> 8); }
        Word(0x8A, T2); Regs[0x8C] = T3; Word(0xE9, T1);
        Word(0x8E, P1); Word(0x90, P2); Regs[0x92] = P3; Word(0x94, P4); Word(0x96, P5);
        Regs[0x98] = P7; Regs[0x99] = P6; Word(0x9C, P8); Word(0x9E, P9); Regs[0xA0] = P10;
        Regs[0xE1] = H2 >> 4; Regs[0xE2] = (H2 & 0x0F) << 4 | (H1 & 0x0F); Regs[0xE3] = H1 >> 4;
        Regs[0xE4] = H3; Regs[0xE5] = H4; Regs[0xE6] = H5; Regs[0xE7] = H6; Regs[0xE8] = unchecked((byte)H7);
        Regs[0x1F] = Regs[0x22] = 0x80;
        _measuringUntil = double.NaN;
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (!Powered || !(Now >= _measuringUntil)) return;
        Measure();
        Regs[0x74] &= 0xFC;
        _measuringUntil = double.NaN;
    }

    private bool RunGas => (Regs[0x71] & 0x10) != 0;

    /// <summary>The heater profile chosen by nb_conv: whether it heats at all, and how long it waits (ms).</summary>
    private (bool Heats, double WaitMs) Heater
    {
        get
        {
            int profile = Regs[0x71] & 0x0F;
            if (profile > 9) return (false, 0);
            byte wait = Regs[0x64 + profile];
            return ((Regs[0x70] & 0x08) == 0 && Regs[0x5A + profile] != 0 && wait != 0, (wait & 0x3F) * (1 << 2 * (wait >> 6)));
        }
    }

    /// <summary>Measurement time as the datasheet adds it up: 1.963 ms per oversampling cycle, switching, wake-up, and the heater's wait.</summary>
    private double MeasureSeconds
    {
        get
        {
            int cycles = Samples(Regs[0x74] >> 5) + Samples(Regs[0x74] >> 2 & 7) + Samples(Regs[0x72] & 7);
            return (cycles * 1963 + 477 * 9 + 1000) * 1e-6 + (RunGas ? Heater.WaitMs * 1e-3 : 0);
        }
    }

    private void Measure()
    {
        int osrsT = Regs[0x74] >> 5, osrsP = Regs[0x74] >> 2 & 7, osrsH = Regs[0x72] & 7, filter = Regs[0x75] >> 2 & 7;
        int adcT = osrsT == 0 ? 0x80000 : FilteredT(Search(a => FineTemperature(a), TemperatureC * 5120, rising: true), osrsT, filter);
        double fine = FineTemperature(adcT), celsius = fine / 5120;
        int adcP = osrsP == 0 ? 0x80000 : FilteredP(Search(a => Pressure(a, fine), PressurePa, rising: false), osrsP, filter);
        int adcH = osrsH == 0 ? 0x8000 : Search(a => Humidity(a, celsius), Math.Clamp(Quantity("humidityPct", 40), 0, 100), rising: true, bits: 16);
        Put20(0x1F, adcP);
        Put20(0x22, adcT);
        Regs[0x25] = (byte)(adcH >> 8);
        Regs[0x26] = (byte)adcH;
        var (heats, _) = Heater;
        if (RunGas)
        {
            var (range, adcG) = GasReading(Math.Max(1, Quantity("gasOhms", 50000)));
            Regs[0x2A] = (byte)(adcG >> 2);
            Regs[0x2B] = (byte)((adcG & 3) << 6 | 0x20 | (heats ? 0x10 : 0) | range);
        }
        else Regs[0x2B] &= 0xCF;
        Regs[0x1D] = (byte)(0x80 | Regs[0x71] & 0x0F);
    }

    /// <summary>The gas range whose span holds the resistance nearest mid-scale, and the 10-bit reading there.</summary>
    private static (int Range, int Adc) GasReading(double ohms)
    {
        int best = 0;
        double bestAdc = double.MaxValue;
        for (int r = 0; r < 16; r++)
        {
            double var1 = 1340.0 * GasRangeFactor[r];
            double adc = var1 * GasRangeOhms[r] / ohms - var1 + 512;
            if (Math.Abs(adc - 512) < Math.Abs(bestAdc - 512)) (best, bestAdc) = (r, adc);
        }
        return (best, (int)Math.Clamp(Math.Round(bestAdc), 0, 1023));
    }

    private static double FineTemperature(int adc)
    {
        double var1 = (adc / 16384.0 - T1 / 1024.0) * T2;
        double d = adc / 131072.0 - T1 / 8192.0;
        return var1 + d * d * (T3 * 16.0);
    }

    private static double Pressure(int adc, double fine)
    {
        double var1 = fine / 2.0 - 64000.0;
        double var2 = var1 * var1 * (P6 / 131072.0) + var1 * P5 * 2.0;
        var2 = var2 / 4.0 + P4 * 65536.0;
        var1 = (P3 * var1 * var1 / 16384.0 + P2 * var1) / 524288.0;
        var1 = (1.0 + var1 / 32768.0) * P1;
        double p = (1048576.0 - adc - var2 / 4096.0) * 6250.0 / var1;
        double var3 = (p / 256.0) * (p / 256.0) * (p / 256.0) * (P10 / 131072.0);
        return p + (P9 * p * p / 2147483648.0 + p * (P8 / 32768.0) + var3 + P7 * 128.0) / 16.0;
    }

    private static double Humidity(int adc, double celsius)
    {
        double var1 = adc - (H1 * 16.0 + H3 / 2.0 * celsius);
        double var2 = var1 * (H2 / 262144.0 * (1.0 + H4 / 16384.0 * celsius + H5 / 1048576.0 * celsius * celsius));
        return var2 + (H6 / 16384.0 + H7 / 2097152.0 * celsius) * var2 * var2;
    }

    protected override byte ReadRegister(int register) => register == 0x1D
        ? (byte)(Regs[0x1D] | (double.IsNaN(_measuringUntil) ? 0 : RunGas ? 0x60 : 0x20))
        : Regs[register];

    protected override void WriteRegister(int register, byte value)
    {
        switch (register)
        {
            case 0xE0 when value == 0xB6:
                PowerOn();
                break;
            case >= 0x50 and <= 0x6D or 0x70 or 0x71 or 0x72 or 0x75:
                Regs[register] = value;
                break;
            case 0x74:
                Regs[0x74] = value;
                if ((value & 3) == 1)
                {
                    Regs[0x1D] &= 0x7F;
                    _measuringUntil = Now + MeasureSeconds;
                }
                break;
        }
    }
}
