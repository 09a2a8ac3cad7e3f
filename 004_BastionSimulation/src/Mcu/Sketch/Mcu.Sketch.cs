namespace Bastion.Simulation.Mcu.Sketch;

public enum SketchPinMode { Input, Output, InputPullUp, InputPullDown }

public interface ISketchHost
{
    /// <summary>
    /// Sketch integers arrive as long; the host maps them to its own int pin index.
    /// </summary>
    int ResolvePin(long number);
    int ResolveAnalogPin(long number);
    /// <summary>
    /// Returns a long, the same type ResolvePin and ResolveAnalogPin accept.
    /// </summary>
    long ResolvePinName(string name);
    int LedBuiltinPin { get; }
    void PinMode(int pin, SketchPinMode mode);
    void DigitalWrite(int pin, bool high);
    bool DigitalRead(int pin);
    int AnalogRead(int pin);
    /// <summary>
    /// Width of AnalogRead results; for example, a 10-bit ADC spans 0..1023.
    /// </summary>
    int AdcBits { get; }
    /// <summary>
    /// Duty is a 0..1 fraction, not Arduino's 0..255 byte.
    /// </summary>
    void AnalogWrite(int pin, double duty01);
    void Tone(int pin, double hz);
    void SerialPrint(string text);
    bool ConsumePinChanged();

    // PWM: drive a servo on a pin at a pulse width (microseconds at Arduino's
    // ~1500us center, ~0..180 degrees).
    void ServoWrite(int pin, double microseconds);

    // I2C master (Wire). SDA/SCL pins are configured at Begin.
    void WireBegin(long sdaPin, long sclPin);
    void WireBeginTransmission(int address);
    void WireWrite(byte data);
    /// <summary>
    /// Mirrors Arduino Wire's status code, where 0 means success.
    /// </summary>
    int WireEndTransmission(bool stop);
    int WireRequestFrom(int address, int count);
    int WireAvailable();
    int WireRead();

    // SPI master (SPI). SCK/MISO/MOSI on fixed pins (SS is driven by the sketch
    // via digitalWrite of the chosen CS pin, like real code).
    void SpiBegin(long sckPin, long misoPin, long mosiPin);
    void SpiConfigure(long clockHz, int msbFirst, int mode);
    /// <summary>
    /// Full duplex: each call shifts one frame out and returns the frame shifted in.
    /// </summary>
    int SpiTransfer(int data);
    long SpiClockHz { get; }

    // Hardware UART ports: Serial1/Serial2/Serial3 (the user wires/loopbacks
    // their pins physically, e.g. D15/D14 for Serial1).
    void UartBegin(int index, long baud, long rxPin = -1, long txPin = -1);
    void UartWrite(int index, byte data);
    int UartAvailable(int index);
    int UartRead(int index);
    int UartPeek(int index);
}

/// <summary>Flow-control signal returned by statement execution.</summary>
public enum Flow { None, Break, Continue, Return }

/// <summary>A writable storage location (variable, array slot, field, element).</summary>
public interface ILvalue
{
    /// <summary>
    /// Program and frame are passed in, so one lvalue can resolve against any call frame.
    /// </summary>
    Val Get(SketchProgram it, Frame f);
    void Set(SketchProgram it, Frame f, Val v);
}

/// <summary>A C++ object bound to a host peripheral (e.g. Servo).</summary>
public interface ISketchObject
{
    Val Call(string method, SketchCall call);
}
