using System.Text;
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Tests.Sketch;

/// <summary>A board for sketch tests: Arduino numbers are host pins, A0 is 14, and every pin and bus call is recorded with the sketch's clock.</summary>
internal sealed class RecordingHost : ISketchHost
{
    public Func<double> Clock { get; set; } = () => 0;

    public List<(double Time, int Pin, bool High)> Writes { get; } = [];

    public Dictionary<int, SketchPinMode> Modes { get; } = [];

    /// <summary>Levels driven onto input pins from outside; a pull-up pin reads high when nothing drives it.</summary>
    public Dictionary<int, bool> Inputs { get; } = [];

    public Dictionary<int, int> Analog { get; } = [];

    public List<(int Pin, double Duty)> Pwm { get; } = [];

    public StringBuilder Serial { get; } = new();

    public Queue<byte> SerialIn { get; } = new();

    public List<(int Address, List<byte> Bytes)> I2c { get; } = [];

    public int ResolvePin(long number) => number is >= 0 and < 70 ? (int)number : -1;

    public int ResolveAnalogPin(long number) => number is >= 0 and < 8 ? (int)number + 14 : ResolvePin(number);

    public long ResolvePinName(string name) => name[0] == 'A' ? 14 + long.Parse(name[1..]) : -1;

    public int LedBuiltinPin => 13;

    public void PinMode(int pin, SketchPinMode mode) => Modes[pin] = mode;

    public void DigitalWrite(int pin, bool high) => Writes.Add((Clock(), pin, high));

    public bool DigitalRead(int pin) =>
        Inputs.TryGetValue(pin, out var level) ? level : Modes.GetValueOrDefault(pin) == SketchPinMode.InputPullUp;

    public int AnalogRead(int pin) => Analog.GetValueOrDefault(pin);

    public int AdcBits => 10;

    public void AnalogWrite(int pin, double duty01) => Pwm.Add((pin, duty01));

    public void Tone(int pin, double hz) { }

    public void SerialPrint(string text) => Serial.Append(text);

    /// <summary>Set by a test when it changes an input, as the engine flags a pin edge.</summary>
    public bool PinChanged { get; set; }

    public bool ConsumePinChanged()
    {
        bool changed = PinChanged;
        PinChanged = false;
        return changed;
    }

    public void ServoWrite(int pin, double microseconds) { }

    public void WireBegin(long sdaPin, long sclPin) { }

    public void WireBeginTransmission(int address) => I2c.Add((address, []));

    public void WireWrite(byte data) => I2c[^1].Bytes.Add(data);

    public int WireEndTransmission(bool stop) => 0;

    public int WireRequestFrom(int address, int count) => 0;

    public int WireAvailable() => 0;

    public int WireRead() => -1;

    public void SpiBegin(long sckPin, long misoPin, long mosiPin) { }

    public void SpiConfigure(long clockHz, int msbFirst, int mode) { }

    public int SpiTransfer(int data) => 0;

    public long SpiClockHz => 4_000_000;

    public void UartBegin(int index, long baud, long rxPin = -1, long txPin = -1) { }

    public void UartWrite(int index, byte data) { }

    public int UartAvailable(int index) => index == 0 ? SerialIn.Count : 0;

    public int UartRead(int index) => SerialIn.Dequeue();

    public int UartPeek(int index) => SerialIn.Peek();

    /// <summary>Loads a sketch on this board, stamping recorded calls with the sketch's clock.</summary>
    public SketchProgram Load(string source, Bastion.Simulation.Mcu.McuProfile? profile = null)
    {
        var program = new SketchProgram(source, this, profile ?? Uno);
        Clock = () => program.Now;
        return program;
    }

    /// <summary>Steps the program as the engine does, in 10 ms windows, from one device time to another.</summary>
    public static void RunFor(SketchProgram program, double from, double to)
    {
        for (int i = 0; from + i * 0.01 < to - 1e-9; i++) program.Run(from + i * 0.01, 0.01);
        Assert.Null(program.Error);
    }

    public SketchProgram Run(string source, double seconds, Bastion.Simulation.Mcu.McuProfile? profile = null)
    {
        var program = Load(source, profile);
        RunFor(program, 0, seconds);
        return program;
    }

    public static Bastion.Simulation.Mcu.McuProfile Uno => Bastion.Simulation.Mcu.McuProfile.ForDefinition("arduino_uno")!;
}
