using System.Buffers.Binary;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Engine;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Drone;

/// <summary>The rules the drone parts rest on: the ESC's arming and cutoffs, and MAVLink's framing.</summary>
public class DroneRulesTests
{
    private static double Telemetry(SimulationEngine engine, string key) => engine.LastSolution!.Telemetry[key];

    [Fact]
    public void TheEscArmsOnlyOnAStopPulseReversesWhenBidirectionalAndDisarmsOnLowVoltageOrLostPulses()
    {
        var doc = Build(
            [Part("U1", "std:arduino_uno", parameters: new() { ["firmware"] = """
                #include <Servo.h>
                Servo high, thruster, cutoff;
                void setup() {
                  high.attach(3); thruster.attach(5); cutoff.attach(6);
                  high.writeMicroseconds(1600); thruster.writeMicroseconds(1500); cutoff.writeMicroseconds(1000);
                  delay(400);
                  thruster.writeMicroseconds(1300); cutoff.writeMicroseconds(2000);
                  delay(500);
                  thruster.detach();
                }
                void loop() {}
                """ }),
             Part("BT1", "std:lipo_battery"), Part("M1", "std:propulsion_unit"),
             Part("M2", "std:underwater_thruster", parameters: new() { ["bidirectional"] = true }),
             Part("M3", "std:propulsion_unit", parameters: new() { ["lowVoltageCutoffV"] = 12.0 })],
            Net("GND", "U1.GND", "BT1.-", "M1.GND", "M2.GND", "M3.GND"), Net("VBAT", "BT1.+", "M1.VBAT", "M2.VBAT", "M3.VBAT"),
            Net("S1", "U1.D3_PWM", "M1.SIG"), Net("S2", "U1.D5_PWM", "M2.SIG"), Net("S3", "U1.D6_PWM", "M3.SIG"));
        var engine = Load(doc, speed: 2);

        RunUntil(engine, 0.35);
        Assert.Equal(1, Telemetry(engine, "M3.armed"));
        RunUntil(engine, 0.8);

        // Throttle up from the start: never armed.
        Assert.Equal(0, Telemetry(engine, "M1.armed"));
        Assert.Equal(0, Telemetry(engine, "M1.rpm"));
        // 1300 µs on a bidirectional ESC is reverse.
        Assert.Equal(1, Telemetry(engine, "M2.armed"));
        Assert.True(Telemetry(engine, "M2.rpm") < -1000);
        Assert.True(Telemetry(engine, "M2.thrustN") < -1);
        // Full throttle sags the pack under 12 V: cut off, and it stays off.
        Assert.Equal(0, Telemetry(engine, "M3.armed"));
        Assert.True(Telemetry(engine, "BT1.volts") > 12.0);

        RunUntil(engine, 1.1);
        Assert.Equal(0, Telemetry(engine, "M2.armed"));
        Assert.Equal(0, Telemetry(engine, "M2.batteryAmps"));
    }

    [Fact]
    public void TheGroundStationChecksCrcExtraAndTheV2RulesAndSendsArmCommandsUntilTheHeartbeatShowsArmed()
    {
        // CRC-16/MCRF4XX, MAVLink's X.25 checksum: its check value.
        Assert.Equal(0x6F91, MavlinkGcsDevice.Crc("123456789"u8));
        // Its TX goes to a microcontroller's RX (without firmware), the bytes read here.
        var doc = Build(
            [Part("U1", "std:arduino_uno"), Part("GCS1", "std:mavlink_gcs", parameters: new() { ["armRequest"] = 1 })],
            Net("GND", "U1.GND", "GCS1.GND"), Net("VCC", "U1.5V", "GCS1.VCC"), Net("TX", "GCS1.TX", "U1.D0_RX"));
        var engine = Load(doc, speed: 10);
        engine.StepFrame();
        var gcs = engine.Solver!.Devices.OfType<MavlinkGcsDevice>().Single();

        // Its first heartbeat and arm command, in v1 before it has heard anything.
        var sent = Sent(gcs);
        Assert.Equal(2, sent.Count);
        Assert.Equal(WithCrc([0xFE, 9, 0, 255, 190, 0, 0, 0, 0, 0, 6, 8, 0, 4, 3], 50), sent[0]);
        var command = new byte[33];
        BinaryPrimitives.WriteSingleLittleEndian(command, 1f);
        BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(28), 400);
        command[30] = command[31] = 1;
        Assert.Equal(WithCrc([0xFE, 33, 1, 255, 190, 76, .. command], 152), sent[1]);

        byte[] attitude = new byte[28];
        BinaryPrimitives.WriteSingleLittleEndian(attitude.AsSpan(4), 0.5f);
        void Feed(byte[] frame) { foreach (byte b in frame) gcs.OnByteReceived(b); }
        byte[] V2(byte seq, int msgId, byte extra, byte[] payload, bool signed = false)
        {
            int length = payload.Length;
            while (length > 1 && payload[length - 1] == 0) length--;
            var frame = WithCrc([0xFD, (byte)length, (byte)(signed ? 1 : 0), 0, seq, 1, 1, (byte)msgId, 0, 0, .. payload.Take(length)], extra);
            return signed ? [.. frame, .. new byte[13]] : frame;
        }

        // A disarmed vehicle's v2 heartbeat, and an attitude cut to its last non-zero byte.
        Feed(V2(0, 0, 50, [0, 0, 0, 0, 2, 3, 0, 4, 3]));
        Feed(V2(1, 30, 39, attitude));
        Assert.Equal(28.648, gcs.RollDeg, 0.01);
        // A signed frame is skipped whole, and the next one still decodes.
        BinaryPrimitives.WriteSingleLittleEndian(attitude.AsSpan(4), 1f);
        Feed(V2(2, 30, 39, attitude, signed: true));
        Assert.Equal(28.648, gcs.RollDeg, 0.01);
        // A CRC made without CRC_EXTRA is an error; its sequence number 3, and 4 and 5, never came.
        Feed(WithCrc([0xFE, 28, 3, 1, 1, 30, .. attitude], null));
        Feed(V2(6, 30, 39, attitude));
        Assert.Equal(57.296, gcs.RollDeg, 0.01);
        Assert.Equal((3, 1, 3), (gcs.FramesOk, gcs.CrcErrors, gcs.LostFrames));
        Assert.True(gcs.Connected);

        // It answers in v2 now, and repeats the command once a second (the confirmation counts up).
        RunUntil(engine, 1.05);
        sent = Sent(gcs);
        Assert.Equal([0xFD, 0xFD], sent.Select(f => f[0]));
        Assert.Equal(76, sent[1][7]);
        Assert.Equal(1, sent[1][10 + 32]);
        Assert.Equal(WithCrc(sent[1][..^2], 152), sent[1]);

        // The vehicle's heartbeat shows it armed and acknowledges: no more commands.
        Feed(V2(7, 0, 50, [0, 0, 0, 0, 2, 3, 0x80, 4, 3]));
        Feed(V2(8, 77, 143, [0x90, 0x01, 0]));
        RunUntil(engine, 2.1);
        Assert.True(gcs.Armed);
        Assert.Equal(0, gcs.AckResult);
        Assert.Equal([0], Sent(gcs).Select(f => f[7]));
    }

    /// <summary>A frame with its X.25 CRC appended, accumulated over all but the start byte and then the CRC_EXTRA (none: without it).</summary>
    private static byte[] WithCrc(byte[] frame, byte? crcExtra)
    {
        ushort crc = MavlinkGcsDevice.Crc(frame.AsSpan(1));
        if (crcExtra is byte extra) crc = MavlinkGcsDevice.Crc([extra], crc);
        return [.. frame, (byte)crc, (byte)(crc >> 8)];
    }

    /// <summary>The frames the station has put on its TX, split by their length bytes.</summary>
    private static List<byte[]> Sent(MavlinkGcsDevice gcs)
    {
        var bytes = new List<byte>();
        while (gcs.HasByteToSend) bytes.Add(gcs.GetNextByte());
        var frames = new List<byte[]>();
        for (int i = 0; i < bytes.Count;)
        {
            int length = (bytes[i] == 0xFD ? 12 : 8) + bytes[i + 1];
            frames.Add(bytes.GetRange(i, length).ToArray());
            i += length;
        }
        return frames;
    }
}
