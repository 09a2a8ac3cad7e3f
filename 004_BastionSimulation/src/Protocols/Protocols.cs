/*
 * Declares the contracts for buses, peripherals, actuators and audio emitters. II2cAddressAware
 * extends II2CDevice with address matching and master-ack callbacks, and ISpiPacedDevice extends
 * ISPIDevice with a callback for elapsed time.
 */
namespace Bastion.Simulation.Protocols;

public interface IVirtualBus
{
    VirtualBusType BusType { get; }
    double ClockFrequencyHz { get; set; }
    void Reset();
    void Step(double dt);
}

public enum VirtualBusType { I2C, SPI, UART, OneWire, CAN }

public interface II2CDevice
{
    byte I2cAddress { get; }
    void OnStart();
    void OnStop();
    /// <summary>
    /// OnWrite returns a bool for each byte written, while OnRead returns the data byte itself.
    /// </summary>
    bool OnWrite(byte data);
    byte OnRead();
}

public interface II2cAddressAware : II2CDevice
{
    bool Responds(byte address);
    bool OnAddressed(byte address, bool read);
    void OnMasterAck(bool ack);
}

/// <summary>
/// In declaration order, the four modes take the enum values 0 to 3.
/// </summary>
public enum SpiMode { Mode0, Mode1, Mode2, Mode3 }

public interface ISPIDevice
{
    SpiMode Mode { get; }
    void Select(bool active);
    byte TransferByte(byte mosi);
}

public interface ISpiPacedDevice : ISPIDevice
{
    /// <summary>
    /// Receives a duration in seconds, on top of the TransferByte contract.
    /// </summary>
    void OnByteElapsed(double seconds);
}

public enum UartParity { None, Even, Odd }

public interface IUARTDevice
{
    int BaudRate { get; set; }
    void OnByteReceived(byte data);
    bool HasByteToSend { get; }
    byte GetNextByte();
}

public enum AudioWaveform { Square, Sine, PWM, Noise }

public interface IActuator
{
    string ActuatorId { get; }
    double CurrentPosition { get; }
    double TargetPosition { get; }
    double SlewRate { get; set; }
    double Velocity { get; }
    void Update(double dt);
}

public interface IAudioEmitter
{
    string EmitterId { get; }
    bool IsActive { get; }
    double FrequencyHz { get; }
    double DutyCycle { get; }
    double Volume { get; set; }
    AudioWaveform Waveform { get; }
    /// <summary>
    /// Takes an absolute time argument and returns one float sample.
    /// </summary>
    float GenerateSample(double time);
}
