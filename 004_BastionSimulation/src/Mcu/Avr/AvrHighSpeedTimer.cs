namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The 32U4's 10-bit Timer/Counter4: TOP is OCR4C, the prescaler runs 1 to 16384 in powers of two,
/// WGM40 picks phase-and-frequency-correct over fast PWM, and the PWM4A/B/D bits put OC4A (PC7),
/// OC4B (PB6) and OC4D (PD7) under PWM. 10-bit registers go through TC4H.
/// </summary>
internal sealed class AvrHighSpeedTimer : AvrTimer
{
    public AvrHighSpeedTimer(AvrChip soc) : base(soc, 10, [('C', 7), ('B', 6), ('D', 7)])
    {
        OverflowFlag = 2;
        ChannelFlags = [6, 5, 7];
        Map16(0xBE, 0xBF, () => Count(), SetCount);
        soc.Map(0xC0, () => (byte)TccrA, v => Configure(() => TccrA = v));
        soc.Map(0xC1, () => (byte)TccrB, v => Configure(() => TccrB = v));
        soc.Map(0xC2, () => (byte)TccrC, v => Configure(() => TccrC = v));
        soc.Map(0xC3, () => (byte)TccrD, v => Configure(() => TccrD = v));
        int[] ocr = [0xCF, 0xD0, 0xD2];
        for (int ch = 0; ch < 3; ch++)
        {
            int c = ch;
            Map16(ocr[ch], 0xBF, () => Ocr[c], v => Configure(() => Ocr[c] = v));
        }
        Map16(0xD1, 0xBF, () => Icr, v => Configure(() => Icr = v));
        Interrupt(38, 6);
        Interrupt(39, 5);
        Interrupt(40, 7);
        Interrupt(41, 2);
        MapFlags(0x72, 0x39);
    }

    public override void Reset()
    {
        base.Reset();
        Icr = 0xFF;   // OCR4C, TOP
    }

    protected override int Prescale() => (TccrB & 0x0F) == 0 ? 0 : 1 << ((TccrB & 0x0F) - 1);

    protected override int Com(int channel) => channel switch
    {
        0 => (TccrA & 2) != 0 ? (TccrA >> 6) & 3 : 0,
        1 => (TccrA & 1) != 0 ? (TccrA >> 4) & 3 : 0,
        _ => (TccrC & 1) != 0 ? (TccrC >> 2) & 3 : 0,
    };

    protected override (Kind Kind, int Top, int TopFlag) Mode() => ((TccrD & 1) != 0 ? Kind.Phase : Kind.Fast, Icr, -1);
}
