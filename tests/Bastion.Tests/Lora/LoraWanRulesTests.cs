/*
 * Checks the LoRaWAN building blocks the simulated jobs depend on. It tests the CMAC, the
 * data-frame MIC and the payload cipher against fixed vectors. It tests the gateway's replay and
 * frame-counter checks on hand-built frames put straight on the air. It tests the adaptive data
 * rate exchange between a RAK3172 node and the gateway. The replay test needs one StepFrame before
 * it reads Solver, and sends each packet only once the previous one has ended.
 */
using System.Buffers.Binary;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Noise;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Lora;

/// <summary>The rules the LoRaWAN jobs rest on: the MIC and cipher, the network server's replay checks, ADR.</summary>
public class LoraWanRulesTests
{
    [Fact]
    public void CmacAndTheLoraWanMicAndCipherMatchPublishedVectors()
    {
        // RFC 4493 section 4: an empty message, one whole block and a partial last block.
        var key = LoraWanCrypto.FromHex("2b7e151628aed2a6abf7158809cf4f3c");
        Assert.Equal("BB1D6929E95937287FA37D129B756746", LoraWanCrypto.ToHex(LoraWanCrypto.Cmac(key, [])));
        Assert.Equal("070A16B46B4D4144F79BDD9DD04A287C", LoraWanCrypto.ToHex(LoraWanCrypto.Cmac(key, LoraWanCrypto.FromHex("6bc1bee22e409f96e93d7e117393172a"))));
        Assert.Equal("DFA66747DE9AE63030CA32611497C827", LoraWanCrypto.ToHex(LoraWanCrypto.Cmac(key,
            LoraWanCrypto.FromHex("6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e5130c81c46a35ce411"))));

        // An unconfirmed uplink from DevAddr 49BE7DF1, FCnt 2, port 1, "test".
        var phy = LoraWanCrypto.FromHex("40F17DBE4900020001954378762B11FF0D");
        var nwk = LoraWanCrypto.FromHex("44024241ed4ce9a68c6a8bc055233fd3");
        var app = LoraWanCrypto.FromHex("ec925802ae430ca77fd3dd73cb2cc588");
        // The last four bytes of phy are its MIC, so the MIC is computed over the rest with the
        // uplink flag, address and counter and compared with them.
        Assert.Equal("2B11FF0D", LoraWanCrypto.ToHex(LoraWanCrypto.DataMic(nwk, true, 0x49BE7DF1, 2, phy.AsSpan(0, phy.Length - 4))));
        // The encrypted payload starts at byte 9, after MHDR (1), DevAddr (4), FCtrl (1), FCnt (2)
        // and FPort (1), and ends before the MIC; deciphering it with the app key gives "test".
        Assert.Equal("test"u8.ToArray(), LoraWanCrypto.Cipher(app, true, 0x49BE7DF1, 2, phy[9..^4]));
    }

    [Fact]
    public void TheGatewayRefusesAReplayedJoinRequestAndFollowsTheFrameCounterOverItsRollover()
    {
        const string nwkHex = "0123456789ABCDEF0123456789ABCDEF", appHex = "FEDCBA9876543210FEDCBA9876543210";
        var doc = Build([Part("V1", "std:dc_voltage_source", "5V", new() { ["voltage"] = 5.0 }),
                         Part("GW1", "std:lorawan_gateway", parameters: new() { ["abpDevAddr"] = "260B1234", ["abpNwkSKey"] = nwkHex, ["abpAppSKey"] = appHex })],
            Net("GND", "V1.-", "GW1.GND"), Net("V5", "V1.+", "GW1.VCC"));
        var engine = Load(doc);
        // One frame is stepped before Solver and its devices are read.
        engine.StepFrame();
        var gw = engine.Solver!.Devices.OfType<LoraWanGatewayDevice>().Single();
        // Air puts a packet on the air at the current time and steps until its end has passed, so
        // the gateway has taken the whole packet before the next call.
        void Air(byte[] phy)
        {
            var p = new LoraPacket(engine.CurrentTime, 868.1, 7, 125e3, 14, 500, 0x34, false, phy, new object());
            p.Send(engine.Solver);
            while (engine.CurrentTime <= p.End) engine.StepFrame();
        }

        // A 23-byte join request: byte 0 zero, the eight bytes copied below at 9 to 16, the nonce
        // at 17 and 18 with low byte 0x34, and at 19 to 22 the MIC over the first 19 bytes under
        // the gateway's own AppKey.
        var join = new byte[23];
        LoraWanCrypto.FromHex("A209EA589BF08D70").CopyTo(join, 9);
        join[17] = 0x34;
        LoraWanCrypto.JoinMic(gw.Gateway.AppKey, join.AsSpan(0, 19)).CopyTo(join, 19);
        Air(join);
        // The identical second request repeats the nonce, so the gateway refuses it as a replay.
        Air(join);
        Assert.Equal((1, 1, 1), (gw.Gateway.Joins, gw.Gateway.JoinsRejected, gw.Gateway.Replays));

        // Frame builds an unconfirmed uplink (MHDR 0x40) to 260B1234, written little-endian as 34
        // 12 0B 26, with only the low 16 bits of fcnt in the FCnt field; the cipher and the MIC
        // use the full 32-bit count.
        byte[] Frame(uint fcnt)
        {
            byte[] nwk = LoraWanCrypto.FromHex(nwkHex), m = [0x40, 0x34, 0x12, 0x0B, 0x26, 0x00, (byte)fcnt, (byte)(fcnt >> 8), 0x01, .. LoraWanCrypto.Cipher(LoraWanCrypto.FromHex(appHex), true, 0x260B1234, fcnt, [0x42])];
            return [.. m, .. LoraWanCrypto.DataMic(nwk, true, 0x260B1234, fcnt, m)];
        }
        Air(Frame(0xFFFF));
        // 0x10000 goes out with an FCnt field of 0x0000, below 0xFFFF; the gateway must take it as
        // the next counter and check it under the full count, not as a replay.
        Air(Frame(0x10000));
        // Repeating 0x10000 gives the second replay, after the repeated join.
        Air(Frame(0x10000));
        Assert.Equal((2, 2), (gw.Gateway.Uplinks, gw.Gateway.Replays));
        // The two uplinks are 0xFFFF and 0x10000, and the session records the full 32-bit value of
        // the last.
        Assert.Equal(0x10000, gw.Sessions[0x260B1234].LastFCntUp);
        Assert.All(gw.Received, r => Assert.Equal([0x42], r.Payload));
    }

    [Fact]
    public void AdrRaisesTheDataRateOnceTheNodeConfirmsTheLinkAdrRequest()
    {
        // After the join and after each TX_DONE the sketch sends one byte on port 1 and asks for
        // the data rate, so every uplink is followed by a data-rate reading.
        var doc = Build(
            [Part("U1", "std:arduino_mega", parameters: new() { ["firmware"] = """
                void setup() { Serial.begin(115200); Serial1.begin(115200); delay(50); Serial1.print("AT+ADR=1\r\nAT+JOIN\r\n"); }
                void loop() {
                  if (Serial1.available() > 0) {
                    String l = Serial1.readStringUntil('\n'); l.trim(); Serial.println(l);
                    if (l == "+EVT:JOINED" || l == "+EVT:TX_DONE") Serial1.print("AT+SEND=1:01\r\nAT+DR=?\r\n");
                  }
                  else delay(5);
                }
                """ }),
             Part("LW1", "std:lorawan_rak3172", parameters: new() { ["region"] = "AS923", ["dataRate"] = 0 }),
             Part("GW1", "std:lorawan_gateway", parameters: new() { ["region"] = "AS923", ["adrHistory"] = 2 })],
            Net("GND", "U1.GND", "LW1.GND", "GW1.GND"), Net("V33", "U1.3V3", "LW1.VCC"), Net("V5", "U1.5V", "GW1.VCC"),
            Net("TX1", "U1.D18_TX1_PD3", "LW1.RX"), Net("RX1", "U1.D19_RX1_PD2", "LW1.TX"));
        var engine = Load(doc, speed: 100);
        var lines = new List<string>();
        // The loop below stops at the third TX_DONE, with a 30 s cap so a run that never gets
        // there still ends.
        engine.McuSerialLine += (_, line) => lines.Add(line);

        while (lines.Count(l => l == "+EVT:TX_DONE") < 3 && engine.CurrentTime < 30) engine.StepFrame();

        // The node starts at DR0 and the gateway bases ADR on a history of two uplinks, so the
        // first two readings stay 0 and the third shows DR5 once the node has answered the
        // request.
        Assert.Equal(["AT+DR=0", "AT+DR=0", "AT+DR=5"], lines.Where(l => l.StartsWith("AT+DR=", StringComparison.Ordinal)).Take(3));
        var session = Assert.Single(engine.Solver!.Devices.OfType<LoraWanGatewayDevice>().Single().Sessions.Values);
        // Status 7 has all three acknowledgement bits set, so the node accepted the channel mask,
        // the data rate and the power.
        Assert.Equal((1, 1, 7, 5, 3), (session.AdrRequests, session.AdrAcks, session.LastAdrStatus, session.DataRate, session.TxPowerIndex));
    }
}
