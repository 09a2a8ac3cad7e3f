using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Tests.RiscV;

/// <summary>A board for the RISC-V tests: pins named IOn or GPIOn resolve to index n, and it
/// records pin writes (with the SoC's time) and the bytes the UARTs send.</summary>
internal sealed class TestRvHost : IRvHost
{
    public Func<double> Clock = () => 0;
    public readonly List<(int Pin, bool High, double Time)> Writes = new();
    public readonly List<byte> Uart0 = new();
    public readonly Queue<byte> Uart0Input = new();

    public long ResolvePinName(string name)
    {
        var m = System.Text.RegularExpressions.Regex.Match(name, @"^(?:IO|GPIO)(\d+)$");
        return m.Success ? 100000 + int.Parse(m.Groups[1].Value) : -1;
    }
    public void DigitalWrite(int pin, bool high) => Writes.Add((pin, high, Clock()));
    public void UartWrite(int index, byte data) { if (index == 0) Uart0.Add(data); }
    public int UartAvailable(int index) => index == 0 ? Uart0Input.Count : 0;
    public int UartRead(int index) => index == 0 && Uart0Input.Count > 0 ? Uart0Input.Dequeue() : -1;

    public int ResolvePin(long number) => (int)number;
    public int ResolveAnalogPin(long number) => (int)number;
    public int LedBuiltinPin => -1;
    public void PinMode(int pin, SketchPinMode mode) { }
    public bool DigitalRead(int pin) => false;
    public int AnalogRead(int pin) => 0;
    public int AdcBits => 10;
    public void AnalogWrite(int pin, double duty01) { }
    public void Tone(int pin, double hz) { }
    public void SerialPrint(string text) { }
    public bool ConsumePinChanged() => false;
    public void ServoWrite(int pin, double microseconds) { }
    public void WireBegin(long sdaPin, long sclPin) { }
    public void WireBeginTransmission(int address) { }
    public void WireWrite(byte data) { }
    public int WireEndTransmission(bool stop) => 2;
    public int WireRequestFrom(int address, int count) => 0;
    public int WireAvailable() => 0;
    public int WireRead() => -1;
    public void SpiBegin(long sckPin, long misoPin, long mosiPin) { }
    public void SpiConfigure(long clockHz, int msbFirst, int mode) { }
    public int SpiTransfer(int data) => 0;
    public long SpiClockHz => 0;
    public void UartBegin(int index, long baud, long rxPin, long txPin) { }
    public int UartPeek(int index) => index == 0 && Uart0Input.Count > 0 ? Uart0Input.Peek() : -1;
}
