using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// An MPU-6050 IMU on I2C (0x68, or 0x69 with AD0 high). Its tilt is the stimulus the App's
/// pitch/roll sliders and the automation server set on the part ("pitch", "roll", "yaw" in
/// degrees); the accelerometer reads gravity at that tilt and the gyroscope the rate at which the
/// tilt moves. The first byte written sets the register pointer, further bytes write registers,
/// reads stream from the pointer; both auto-increment. It wakes asleep (PWR_MGMT_1 = 0x40) and
/// reports zeros until woken.
/// </summary>
public sealed class Mpu6050Device : CircuitDevice, II2cAddressAware, II2cWired, ITelemetrySource
{
    private readonly byte[] _regs = new byte[128];
    private int _pointer;
    private bool _first;
    private double _pitch, _roll, _yaw, _ratePitch, _rateRoll, _rateYaw, _lastTime = double.NaN;

    public Mpu6050Device() => Reset();

    public ComponentInstance? Component { get; init; }
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }
    public int NodeAd0 { get; init; } = -1;
    public int NodeSda { get; init; } = -1;
    public int NodeScl { get; init; } = -1;

    public bool Powered { get; private set; }
    public bool Ad0High { get; private set; }

    public byte I2cAddress => (byte)(Ad0High ? 0x69 : 0x68);

    private void Reset()
    {
        Array.Clear(_regs);
        _regs[0x6B] = 0x40;
        _regs[0x75] = 0x68;
    }

    /// <summary>The tilt stimulus, re-read each frame so a slider moves the sensor while it runs.</summary>
    public override void BeginFrame()
    {
        if (Component is null) return;
        double pitch = MnaSolver.Param(Component, "pitch", 0), roll = MnaSolver.Param(Component, "roll", 0), yaw = MnaSolver.Param(Component, "yaw", 0);
        double span = Now - _lastTime;
        if (span > 0)
        {
            _ratePitch = (pitch - _pitch) / span;
            _rateRoll = (roll - _roll) / span;
            _rateYaw = (yaw - _yaw) / span;
        }
        else _ratePitch = _rateRoll = _rateYaw = 0;
        (_pitch, _roll, _yaw, _lastTime) = (pitch, roll, yaw, Now);
    }

    public override void Stamp(double[,] A, double[] b, double dt) => StampConductance(A, NodeVcc, NodeGnd, 3.9e-3 / 3.3);

    public override void UpdateState(double[] solution, double dt)
    {
        double vcc = Volt(solution, NodeVcc) - Volt(solution, NodeGnd);
        bool was = Powered;
        Powered = vcc > 2.3;
        if (was && !Powered) Reset();
        Ad0High = NodeAd0 > 0 && Volt(solution, NodeAd0) - Volt(solution, NodeGnd) > vcc / 2;
    }

    public bool Responds(byte address) => Powered && address == I2cAddress;

    public bool OnAddressed(byte address, bool read)
    {
        if (read) Sample();
        return true;
    }

    public void OnMasterAck(bool ack) { }

    public void OnStart() => _first = true;

    public void OnStop() { }

    public bool OnWrite(byte data)
    {
        if (_first) { _pointer = data & 0x7F; _first = false; return true; }
        if (_pointer == 0x6B && (data & 0x80) != 0) Reset();
        else if (_pointer != 0x75) _regs[_pointer] = data;
        _pointer = (_pointer + 1) & 0x7F;
        return true;
    }

    public byte OnRead()
    {
        byte v = _regs[_pointer];
        _pointer = (_pointer + 1) & 0x7F;
        return v;
    }

    /// <summary>Fills the data registers (0x3B..0x48) from the tilt, the ranges chosen in ACCEL_CONFIG and GYRO_CONFIG, and the ambient temperature.</summary>
    private void Sample()
    {
        if ((_regs[0x6B] & 0x40) != 0) return;
        double p = _pitch * Math.PI / 180, r = _roll * Math.PI / 180;
        double lsbPerG = 16384 >> (_regs[0x1C] >> 3 & 3);
        double lsbPerDps = 131.0 / (1 << (_regs[0x1B] >> 3 & 3));
        double temp = Owner?.AmbientC ?? 25.0;
        Put(0x3B, -Math.Sin(p) * lsbPerG);
        Put(0x3D, Math.Sin(r) * Math.Cos(p) * lsbPerG);
        Put(0x3F, Math.Cos(r) * Math.Cos(p) * lsbPerG);
        Put(0x41, (temp - 36.53) * 340);
        Put(0x43, _rateRoll * lsbPerDps);
        Put(0x45, _ratePitch * lsbPerDps);
        Put(0x47, _rateYaw * lsbPerDps);
    }

    private void Put(int register, double value)
    {
        short v = (short)Math.Clamp(Math.Round(value), short.MinValue, short.MaxValue);
        _regs[register] = (byte)(v >> 8);
        _regs[register + 1] = (byte)v;
    }

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        telemetry[id + ".pitchDeg"] = _pitch;
        telemetry[id + ".rollDeg"] = _roll;
        telemetry[id + ".yawDeg"] = _yaw;
    }
}
