using System.Text;
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Tests.Linux;

/// <summary>
/// A board with nothing on its pins: what the firmware writes to UART 0 is kept as text, and
/// typed text waits in UART 0's receiver.
/// </summary>
internal sealed class ConsoleHost : ISketchHost
{
    private readonly StringBuilder _output = new();
    private readonly Queue<byte> _input = new();

    public string Output => _output.ToString();
    public void Type(string text) { foreach (byte b in Encoding.ASCII.GetBytes(text)) _input.Enqueue(b); }

    public void UartWrite(int index, byte data) { if (index == 0) _output.Append((char)data); }
    public int UartAvailable(int index) => index == 0 ? _input.Count : 0;
    public int UartRead(int index) => index == 0 && _input.Count > 0 ? _input.Dequeue() : -1;
    public int UartPeek(int index) => index == 0 && _input.Count > 0 ? _input.Peek() : -1;
    public void UartBegin(int index, long baud, long rxPin, long txPin) { }
    public int ResolvePin(long number) => (int)number;
    public int ResolveAnalogPin(long number) => (int)number;
    public long ResolvePinName(string name) => -1;
    public int LedBuiltinPin => -1;
    public void PinMode(int pin, SketchPinMode mode) { }
    public void DigitalWrite(int pin, bool high) { }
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
}
