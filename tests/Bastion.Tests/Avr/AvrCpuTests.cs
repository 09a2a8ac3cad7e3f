using Bastion.Simulation.Mcu.Avr;
using Bastion.Tests.RiscV;

namespace Bastion.Tests.Avr;

/// <summary>The AVR core's status flags, on an ATmega328P with nothing wired to it.</summary>
public class AvrCpuTests
{
    [Theory]
    [InlineData("EF0F E011 0F01", 0x00, 0x23)]                // add 0xFF + 1: carry, half carry, zero
    [InlineData("E70F E011 0F01", 0x80, 0x2C)]                // add 0x7F + 1: signed overflow, negative, sign clear
    [InlineData("E000 E011 1B01", 0xFF, 0x35)]                // sub 0 − 1: borrow, half borrow, negative, sign
    [InlineData("E800 E011 1701", 0x80, 0x38)]                // cp 0x80, 1: overflow and sign, no borrow, r16 kept
    [InlineData("E001 E010 E020 E030 1702 0713", 0x01, 0x00)] // cp/cpc 0x0001 with 0: cpc keeps Z clear on a zero high byte
    [InlineData("9408 E00F E010 1F01", 0x10, 0x20)]           // sec; adc 0x0F + 0 + carry: half carry only
    [InlineData("E000 E010 9408 0B01", 0xFF, 0x35)]           // sec; sbc 0 − 0 − carry: borrow through all bits
    public void ArithmeticSetsTheStatusFlags(string program, int r16, int sreg)
    {
        var chip = new Atmega328pSoc(16e6);
        chip.Attach(new TestRvHost());
        var words = program.Split(' ').Select(w => Convert.ToUInt16(w, 16)).ToArray();
        words.CopyTo(chip.Cpu.Flash, 0);
        chip.Reset(0);

        chip.Cpu.Run(chip.Cpu.Cycles + (ulong)words.Length);

        Assert.Equal(words.Length, chip.Cpu.Pc);
        Assert.Equal(r16, chip.Cpu.Data[16]);
        Assert.Equal(sreg, chip.Cpu.Sreg);
    }
}
