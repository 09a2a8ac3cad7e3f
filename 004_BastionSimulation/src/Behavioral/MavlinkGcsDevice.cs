using System.Buffers.Binary;
using System.Text;
using Bastion.Core.Diagnostics;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A ground control station on a serial line. It takes MAVLink v1 (0xFE) and v2 (0xFD) frames off
/// its RX, checks each one's CRC (X.25 over the frame after the start byte, then the message's
/// CRC_EXTRA) and counts sequence gaps per sender; it decodes HEARTBEAT, SYS_STATUS, ATTITUDE,
/// GLOBAL_POSITION_INT, VFR_HUD, STATUSTEXT (to the log) and COMMAND_ACK, and skips signed v2
/// frames, having no key to check them. Once a second it sends its own HEARTBEAT as a GCS, in the
/// version it last heard; while "armRequest" (−1 none, 1 arm, 0 disarm) differs from what the
/// vehicle's heartbeat shows, it also sends COMMAND_LONG MAV_CMD_COMPONENT_ARM_DISARM once a second.
/// </summary>
public sealed class MavlinkGcsDevice : SerialModuleDevice, ITelemetrySource
{
    public const byte SystemId = 255, ComponentIdGcs = 190;
    public const int Heartbeat = 0, SysStatus = 1, Attitude = 30, GlobalPositionInt = 33, VfrHud = 74, CommandLong = 76, CommandAck = 77, StatusText = 253;
    private const int ArmDisarm = 400, MavTypeGcs = 6, SignedFlag = 1;
    private const double LinkTimeoutSeconds = 3.0;

    /// <summary>Per message: the payload length of its base fields and its CRC_EXTRA.</summary>
    private static readonly Dictionary<int, (int Length, byte Extra)> Messages = new()
    {
        [Heartbeat] = (9, 50), [SysStatus] = (31, 124), [Attitude] = (28, 39), [GlobalPositionInt] = (28, 104),
        [VfrHud] = (20, 20), [CommandLong] = (33, 152), [CommandAck] = (3, 143), [StatusText] = (51, 83),
    };

    private readonly List<byte> _frame = new();
    private readonly Dictionary<int, byte> _lastSeq = new();
    private double _lastHeartbeat = double.NegativeInfinity, _nextHeartbeat, _nextCommand, _armRequest = -1;
    private bool _v2;
    private byte _seq, _vehicleSystem = 1, _vehicleComponent = 1, _confirmation;

    public int FramesOk { get; private set; }
    public int CrcErrors { get; private set; }
    public int LostFrames { get; private set; }
    public bool Armed { get; private set; }
    public bool Connected => Now - _lastHeartbeat < LinkTimeoutSeconds;
    public double RollDeg { get; private set; }
    public double PitchDeg { get; private set; }
    public double YawDeg { get; private set; }
    public double Latitude { get; private set; }
    public double Longitude { get; private set; }
    public double AltitudeM { get; private set; }
    public double GroundSpeedMs { get; private set; }
    public double BatteryVolts { get; private set; }
    public double BatteryPercent { get; private set; } = -1;
    /// <summary>MAV_RESULT of the last COMMAND_ACK, −1 before any.</summary>
    public int AckResult { get; private set; } = -1;

    protected override double MinVolts => 2.5;

    /// <summary>The USB-serial adapter of the station's computer.</summary>
    protected override double SupplyAmps(double dt) => 0.02;

    public override void BeginFrame()
    {
        if (Component is not null) _armRequest = MnaSolver.Param(Component, "armRequest", -1);
    }

    protected override void PoweredDown()
    {
        _frame.Clear();
        _lastHeartbeat = double.NegativeInfinity;
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (!Powered) return;
        if (Now >= _nextHeartbeat)
        {
            _nextHeartbeat = Now + 1.0;
            var hb = new byte[9];
            hb[4] = MavTypeGcs;
            hb[5] = 8; // MAV_AUTOPILOT_INVALID
            hb[7] = 4; // MAV_STATE_ACTIVE
            hb[8] = 3;
            Transmit(Heartbeat, hb);
        }
        bool want = _armRequest >= 0.5;
        if (_armRequest < 0 || want == Armed) _confirmation = 0;
        else if (Now >= _nextCommand)
        {
            _nextCommand = Now + 1.0;
            var cmd = new byte[33];
            BinaryPrimitives.WriteSingleLittleEndian(cmd, want ? 1f : 0f);
            BinaryPrimitives.WriteUInt16LittleEndian(cmd.AsSpan(28), ArmDisarm);
            cmd[30] = _vehicleSystem;
            cmd[31] = _vehicleComponent;
            cmd[32] = _confirmation++; // counts the retransmissions
            Transmit(CommandLong, cmd);
        }
    }

    /// <summary>The X.25 CRC (CRC-16/MCRF4XX) MAVLink uses, accumulated over bytes.</summary>
    public static ushort Crc(ReadOnlySpan<byte> bytes, ushort crc = 0xFFFF)
    {
        foreach (byte b in bytes)
        {
            byte t = (byte)(b ^ (crc & 0xFF));
            t ^= (byte)(t << 4);
            crc = (ushort)((crc >> 8) ^ (t << 8) ^ (t << 3) ^ (t >> 4));
        }
        return crc;
    }

    /// <summary>One frame from this station; v2 drops the payload's trailing zeros.</summary>
    private void Transmit(int msgId, byte[] payload)
    {
        int length = payload.Length;
        if (_v2) while (length > 1 && payload[length - 1] == 0) length--;
        var header = _v2
            ? new byte[] { 0xFD, (byte)length, 0, 0, _seq++, SystemId, ComponentIdGcs, (byte)msgId, (byte)(msgId >> 8), (byte)(msgId >> 16) }
            : [0xFE, (byte)length, _seq++, SystemId, ComponentIdGcs, (byte)msgId];
        var frame = header.Concat(payload.Take(length)).ToArray();
        ushort crc = Crc([Messages[msgId].Extra], Crc(frame.AsSpan(1)));
        Send([.. frame, (byte)crc, (byte)(crc >> 8)]);
    }

    public override void OnByteReceived(byte data)
    {
        if (!Powered) return;
        if (_frame.Count == 0 && data is not (0xFE or 0xFD)) return;
        _frame.Add(data);
        bool v2 = _frame[0] == 0xFD;
        int header = v2 ? 10 : 6;
        if (_frame.Count < (v2 ? 3 : 2)) return;
        int total = header + _frame[1] + 2 + (v2 && (_frame[2] & SignedFlag) != 0 ? 13 : 0);
        if (_frame.Count < total) return;
        var f = _frame.ToArray();
        _frame.Clear();
        Accept(f, v2, header);
    }

    private void Accept(byte[] f, bool v2, int header)
    {
        int length = f[1];
        int msgId = v2 ? f[7] | f[8] << 8 | f[9] << 16 : f[5];
        // A message this station does not know can't be checked: its CRC_EXTRA is unknown.
        if (!Messages.TryGetValue(msgId, out var info)) return;
        ushort crc = Crc([info.Extra], Crc(f.AsSpan(1, header - 1 + length)));
        if (crc != (f[header + length] | f[header + length + 1] << 8)) { CrcErrors++; return; }

        int seq = f[v2 ? 4 : 2], sender = f[v2 ? 5 : 3] << 8 | f[v2 ? 6 : 4];
        if (_lastSeq.TryGetValue(sender, out byte last)) LostFrames += (byte)(seq - last - 1);
        _lastSeq[sender] = (byte)seq;
        _v2 = v2;
        if (v2 && (f[2] & SignedFlag) != 0) return;

        FramesOk++;
        // v2 drops trailing zeros: the missing bytes are zeros.
        var p = new byte[Math.Max(length, info.Length)];
        Array.Copy(f, header, p, 0, length);
        Decode(msgId, p, f[v2 ? 5 : 3], f[v2 ? 6 : 4]);
    }

    private void Decode(int msgId, byte[] p, byte system, byte component)
    {
        float F(int at) => BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(at));
        int I32(int at) => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(at));
        const double Deg = 180 / Math.PI;
        switch (msgId)
        {
            case Heartbeat when p[4] != MavTypeGcs:
                _lastHeartbeat = Now;
                Armed = (p[6] & 0x80) != 0; // MAV_MODE_FLAG_SAFETY_ARMED
                (_vehicleSystem, _vehicleComponent) = (system, component);
                break;
            case SysStatus:
                BatteryVolts = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(14)) / 1000.0;
                BatteryPercent = (sbyte)p[30];
                break;
            case Attitude:
                (RollDeg, PitchDeg, YawDeg) = (F(4) * Deg, F(8) * Deg, F(12) * Deg);
                break;
            case GlobalPositionInt:
                (Latitude, Longitude, AltitudeM) = (I32(4) / 1e7, I32(8) / 1e7, I32(16) / 1000.0);
                break;
            case VfrHud:
                GroundSpeedMs = F(4);
                break;
            case StatusText:
                string text = Encoding.ASCII.GetString(p, 1, 50).Split('\0')[0];
                AppLogService.Instance.LogInfo($"{ComponentId}: {text}", "MAVLink");
                break;
            case CommandAck:
                AckResult = p[2];
                break;
        }
    }

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        telemetry[id + ".framesOk"] = FramesOk;
        telemetry[id + ".connected"] = Powered && Connected ? 1 : 0;
        telemetry[id + ".armed"] = Armed ? 1 : 0;
        telemetry[id + ".rollDeg"] = RollDeg;
        telemetry[id + ".pitchDeg"] = PitchDeg;
        telemetry[id + ".yawDeg"] = YawDeg;
        telemetry[id + ".crcErrors"] = CrcErrors;
        telemetry[id + ".lostFrames"] = LostFrames;
        telemetry[id + ".latitude"] = Latitude;
        telemetry[id + ".longitude"] = Longitude;
        telemetry[id + ".altitudeM"] = AltitudeM;
        telemetry[id + ".groundSpeedMs"] = GroundSpeedMs;
        telemetry[id + ".batteryV"] = BatteryVolts;
        telemetry[id + ".batteryPct"] = BatteryPercent;
        telemetry[id + ".ackResult"] = AckResult;
    }
}
