/*
 * Runs LoRa radios, LoRaWAN modules and the gateway through the whole simulation. Each test builds
 * a schematic around a Mega, loads it into the engine, steps simulated time, then checks the
 * module lines the sketch relays to Serial and the counters and packets the gateway device
 * recorded. Node wires the usual three-part layout: the module powered from 3.3 V and crossed onto
 * Serial1, and the gateway on 5 V. Echo writes a sketch whose setup text and per-line reactions
 * are spliced in, with the reactions able to use the trimmed line it just echoed. Lines has to be
 * attached before the engine steps, because the event only reports lines printed after
 * subscription.
 */
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Engine;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Lora;

/// <summary>
/// LoRa radios, LoRaWAN modules and the gateway in the live simulation, each through a wired
/// schematic with a sketch on a Mega (Serial1 talks to the module, Serial echoes what it says).
/// </summary>
public class LoraSimulationTests
{
    private const string GatewayKey = "2B96DC16D895EAC5D16AA9E46EF442DD";

    /// <summary>A Mega running the sketch, a module on Serial1 (3.3 V) and a gateway (5 V).</summary>
    private static SchematicDocument Node(string sketch, string module, Dictionary<string, object>? moduleParameters = null,
        Dictionary<string, object>? gatewayParameters = null)
        => Build(
            [Part("U1", "std:arduino_mega", parameters: new() { ["firmware"] = sketch }), Part("LW1", module, parameters: moduleParameters),
             Part("GW1", "std:lorawan_gateway", parameters: gatewayParameters)],
            Net("GND", "U1.GND", "LW1.GND", "GW1.GND"), Net("V33", "U1.3V3", "LW1.VCC"), Net("V5", "U1.5V", "GW1.VCC"),
            Net("TX1", "U1.D18_TX1_PD3", "LW1.RX"), Net("RX1", "U1.D19_RX1_PD2", "LW1.TX"));

    /// <summary>Echoes each line the module sends and answers the lines the test names with commands.</summary>
    private static string Echo(string setup, string reactions) => $$"""
        void setup() { Serial.begin(115200); Serial1.begin(115200); delay(50); {{setup}} }
        void loop() {
          if (Serial1.available() > 0) {
            String line = Serial1.readStringUntil('\n');
            line.trim();
            Serial.println(line);
            {{reactions}}
          }
          else delay(5);
        }
        """;

    /// <summary>The lines the microcontroller prints from now on.</summary>
    private static List<string> Lines(SimulationEngine engine)
    {
        // The list goes back empty and the event handler keeps filling it as the engine steps, so
        // a test reads it only after RunUntil.
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);
        return lines;
    }

    /// <summary>
    /// Single throws unless the solver holds exactly one gateway device; callers use this after
    /// RunUntil, once Solver has been set.
    /// </summary>
    private static LoraWanGatewayDevice Gateway(SimulationEngine engine) => engine.Solver!.Devices.OfType<LoraWanGatewayDevice>().Single();

    [Fact]
    public void Rak3172JoinsAndSendsAConfirmedUplinkTheGatewayDecodes()
    {
        // AT+CFM=1 makes the next send confirmed and AT+JOIN starts the join; the reaction waits
        // 1.5 s after the join event, then sends hex 48656C6C6F on port 2, which the gateway must
        // report as "Hello".
        var engine = Load(Node(Echo("""Serial1.print("AT+CFM=1\r\nAT+JOIN\r\n");""",
            """if (line == "+EVT:JOINED") { delay(1500); Serial1.print("AT+SEND=2:48656C6C6F\r\n"); }"""), "std:lorawan_rak3172"), speed: 100);

        var lines = Lines(engine);
        RunUntil(engine, 9);

        // One OK answers each of CFM, JOIN and SEND, and the join and confirmed-send events follow
        // the commands that caused them.
        Assert.Equal(["OK", "OK", "+EVT:JOINED", "OK", "+EVT:SEND_CONFIRMED_OK"], lines);
        var gw = Gateway(engine);
        Assert.Equal((1, 1, 0), (gw.Gateway.Joins, gw.Gateway.Uplinks, gw.Gateway.JoinsRejected));
        var up = Assert.Single(gw.Received);
        Assert.Equal((2, "Hello", true), (up.FPort, up.PayloadAscii, up.Confirmed));
        // The uplink carries the address the gateway handed out at the join, so the node sent
        // within its joined session.
        Assert.Equal(gw.Gateway.LastDevAddr, up.DevAddr);
    }

    [Fact]
    public void ARak3172PlacedWithoutItsOwnParametersJoinsWithTheCatalogKeys()
    {
        var doc = Node(Echo("""Serial1.print("AT+JOIN\r\n");""", ""), "std:lorawan_rak3172");
        // Node gave the gateway no parameters either, so both module and gateway run on their
        // defaults here, and a join succeeds only if those defaults agree.
        doc.Components.Single(c => c.Id == "LW1").Parameters.Clear();   // as place_component or an older sheet leaves it
        var engine = Load(doc, speed: 100);

        var lines = Lines(engine);
        RunUntil(engine, 7);

        // No SEND is issued, so the only lines are the answer to JOIN and the join event.
        Assert.Equal(["OK", "+EVT:JOINED"], lines);
        Assert.Equal(1, Gateway(engine).Gateway.Joins);
    }

    [Fact]
    public void AWrongAppKeyIsDeniedAndAReplayedFrameCounterRefused()
    {
        // The RN2483 and the gateway's ABP entry for 260B1234 share these session keys, so its
        // frames pass the MIC and only the frame counter can refuse them.
        const string nwk = "0123456789ABCDEF0123456789ABCDEF", app = "FEDCBA9876543210FEDCBA9876543210";
        // The sketch drives both modules at once: the RAK3172 on Serial1, the RN2483 on Serial2 at
        // 57600, with D22 on the RN2483's reset line and held high. After the first mac_tx_ok it
        // pulses D22 low for 10 ms, which reboots the module, and joins in ABP again, so the
        // second uplink repeats the first one's frame counter. The post-increment in sent++ == 0
        // makes the reset happen once.
        var doc = Build(
            [Part("U1", "std:arduino_mega", parameters: new() { ["firmware"] = """
                int sent = 0;
                void setup() {
                  Serial.begin(115200); Serial1.begin(115200); Serial2.begin(57600);
                  pinMode(22, OUTPUT); digitalWrite(22, HIGH); delay(50);
                  Serial1.print("AT+JOIN\r\n"); Serial2.print("mac join abp\r\n");
                }
                void loop() {
                  if (Serial1.available() > 0) { String l = Serial1.readStringUntil('\n'); l.trim(); Serial.println("RAK " + l); }
                  else if (Serial2.available() > 0) {
                    String l = Serial2.readStringUntil('\n'); l.trim(); Serial.println("RN " + l);
                    if (l == "accepted") Serial2.print("mac tx uncnf 1 0102\r\n");
                    if (l == "mac_tx_ok" && sent++ == 0) { digitalWrite(22, LOW); delay(10); digitalWrite(22, HIGH); delay(100); Serial2.print("mac join abp\r\n"); }
                  }
                  else delay(5);
                }
                """ }),
             Part("LW1", "std:lorawan_rak3172", parameters: new() { ["appKey"] = "00112233445566778899AABBCCDDEEFF" }),
             Part("LW2", "std:lorawan_rn2483", parameters: new() { ["abp"] = true, ["devAddr"] = "260B1234", ["nwkSKey"] = nwk, ["appSKey"] = app }),
             Part("GW1", "std:lorawan_gateway", parameters: new() { ["abpDevAddr"] = "260B1234", ["abpNwkSKey"] = nwk, ["abpAppSKey"] = app })],
            Net("GND", "U1.GND", "LW1.GND", "LW2.GND", "GW1.GND"), Net("V33", "U1.3V3", "LW1.VCC", "LW2.VCC"), Net("V5", "U1.5V", "GW1.VCC"),
            Net("TX1", "U1.D18_TX1_PD3", "LW1.RX"), Net("RX1", "U1.D19_RX1_PD2", "LW1.TX"),
            Net("TX2", "U1.D16_TX2_PH1", "LW2.RX"), Net("RX2", "U1.D17_RX2_PH0", "LW2.TX"), Net("RST", "U1.D22_PA0", "LW2.RST"));
        var engine = Load(doc, speed: 100);

        var lines = Lines(engine);
        RunUntil(engine, 7);

        // The RAK3172's appKey differs from the gateway's, so the OK to AT+JOIN is followed by a
        // timeout rather than a join event.
        Assert.Equal(["RAK OK", "RAK +EVT:JOIN_FAILED_RX_TIMEOUT"], lines.Where(l => l.StartsWith("RAK", StringComparison.Ordinal)));
        // Each boot of the RN2483 prints its version first, so the reset shows as the same five
        // lines twice; the module reports mac_tx_ok for the second frame as well, though the
        // gateway refuses it.
        Assert.Equal(["RN " + Rn2483Device.Version, "RN ok", "RN accepted", "RN ok", "RN mac_tx_ok",
                      "RN " + Rn2483Device.Version, "RN ok", "RN accepted", "RN ok", "RN mac_tx_ok"], lines.Where(l => l.StartsWith("RN", StringComparison.Ordinal)));
        var gw = Gateway(engine).Gateway;
        // The RAK3172's join, whose MIC fails under the gateway's key, counts both as a rejected
        // join and under BadMic, and no join is accepted.
        Assert.Equal((0, 1, 1), (gw.Joins, gw.JoinsRejected, gw.BadMic));
        // Only the first RN2483 frame counts as an uplink; the same frame after the reset is
        // counted as a replay.
        Assert.Equal((1, 1), (gw.Uplinks, gw.Replays));
    }

    [Fact]
    public void ADownlinkQueuedWhileRunningArrivesInRx1AfterTheNextUplink()
    {
        var doc = Node(Echo("""Serial1.print("AT+JOIN\r\n");""",
            """if (line == "+EVT:JOINED") { delay(1500); Serial1.print("AT+SEND=1:01\r\n"); }"""), "std:lorawan_rak3172");
        var engine = Load(doc, speed: 100);

        var lines = Lines(engine);
        // The downlink is queued mid-run by writing the gateway's parameter in the document the
        // engine was loaded from; the engine picks it up without a reload and delivers it in RX1
        // after the uplink that follows.
        RunUntil(engine, 5.5);
        doc.Components.Single(c => c.Id == "GW1").Parameters["downlinkHex"] = "CAFE";
        RunUntil(engine, 9.5);

        // Five lines: OK to JOIN, the join event, OK to SEND, the RX1 event and TX_DONE, so the
        // downlink is reported before the send completes.
        Assert.Equal(5, lines.Count);
        Assert.Equal("+EVT:JOINED", lines[1]);
        // The event carries two numbers, the first negative, then UNICAST, port 1 and the queued
        // bytes CAFE.
        Assert.Matches(@"^\+EVT:RX_1:-\d+:\d+:UNICAST:1:CAFE$", lines[3]);
        Assert.Equal("+EVT:TX_DONE", lines[4]);
        Assert.Equal(2, Gateway(engine).Gateway.Downlinks);
    }

    [Fact]
    public void Rn2483JoinsAndSendsWithItsOwnCommands()
    {
        // Replace moves both baud rates of the Echo sketch to 57600, the rate the RN2483 also gets
        // in the replay test; after accepted the sketch waits 1.5 s and sends a confirmed 2A on
        // port 3.
        var engine = Load(Node(Echo("""Serial1.print("sys get ver\r\nmac join otaa\r\n");""",
            """if (line == "accepted") { delay(1500); Serial1.print("mac tx cnf 3 2A\r\n"); }""").Replace("115200", "57600"), "std:lorawan_rn2483"), speed: 100);

        var lines = Lines(engine);
        RunUntil(engine, 9);

        // The version appears twice, once as the boot banner and once as the answer to sys get
        // ver, followed by ok and accepted for the join and ok and mac_tx_ok for the confirmed
        // send.
        Assert.Equal([Rn2483Device.Version, Rn2483Device.Version, "ok", "accepted", "ok", "mac_tx_ok"], lines);
        var up = Assert.Single(Gateway(engine).Received);
        // PayloadHex gives the one payload byte back as 2A, the hex the sketch passed in the
        // command.
        Assert.Equal((3, "2A"), (up.FPort, up.PayloadHex));
    }

    [Fact]
    public void Sx1276RadiosPassAPacketToAnotherAndARak3172InP2pButNotBeyondTheLinkBudget()
    {
        // wr sets bit 7 of the register address to write, and rd sends it clear and clocks a dummy
        // byte to read. Setup first drives every chip select from 48 to 53 high, so no radio is
        // selected. It reads RF1's register 0x42 and runs the three op-mode writes of lora() on
        // each radio. It sets RF2 and RF3 to mode 0x85, and RF1 loads 'h' and 'i' with length 2,
        // then goes to mode 0x83. The RAK3172 gets three AT commands that set P2P on 915 MHz and
        // leave it receiving. The loop polls D2, wired to RF2's DIO0, prints RF2's received bytes,
        // writes 0xFF to RF2's register 0x12 so the poll does not repeat, and prints register 0x12
        // of RF3 and RF1.
        var doc = Build(
            [Part("U1", "std:arduino_mega", parameters: new() { ["firmware"] = """
                #include <SPI.h>
                void wr(int cs, int reg, int v) { digitalWrite(cs, LOW); SPI.transfer(reg | 0x80); SPI.transfer(v); digitalWrite(cs, HIGH); }
                int rd(int cs, int reg) { digitalWrite(cs, LOW); SPI.transfer(reg); int v = SPI.transfer(0); digitalWrite(cs, HIGH); return v; }
                void lora(int cs) { wr(cs, 0x01, 0x00); wr(cs, 0x01, 0x80); wr(cs, 0x01, 0x81); }
                void setup() {
                  Serial.begin(115200); Serial1.begin(115200); SPI.begin();
                  for (int cs = 48; cs <= 53; cs++) { pinMode(cs, OUTPUT); digitalWrite(cs, HIGH); }
                  delay(10);
                  Serial1.print("AT+NWM=0\r\nAT+P2P=915000000:7:125:0:8:14\r\nAT+PRECV=65534\r\n");
                  Serial.println(rd(53, 0x42), HEX);
                  lora(53); lora(49); lora(48);
                  wr(49, 0x40, 0x00); wr(49, 0x01, 0x85); wr(48, 0x01, 0x85);
                  wr(53, 0x0D, 0x80); wr(53, 0x00, 'h'); wr(53, 0x00, 'i'); wr(53, 0x22, 2); wr(53, 0x01, 0x83);
                }
                void loop() {
                  if (Serial1.available() > 0) { String l = Serial1.readStringUntil('\n'); l.trim(); Serial.println(l); }
                  if (digitalRead(2) == HIGH) {
                    int n = rd(49, 0x13);
                    wr(49, 0x0D, rd(49, 0x10));
                    Serial.print("RF2 ");
                    for (int i = 0; i < n; i++) Serial.write(rd(49, 0x00));
                    Serial.println();
                    wr(49, 0x12, 0xFF);
                    Serial.print("RF3 "); Serial.println(rd(48, 0x12));
                    Serial.print("RF1 "); Serial.println(rd(53, 0x12));
                  }
                  delay(1);
                }
                """ }),
             Part("RF1", "std:lora_sx1276"), Part("RF2", "std:lora_sx1276"), Part("RF3", "std:lora_sx1276", parameters: new() { ["distanceM"] = 2e6 }),
             Part("LW1", "std:lorawan_rak3172")],
            Net("GND", "U1.GND", "RF1.GND", "RF2.GND", "RF3.GND", "LW1.GND"), Net("V33", "U1.3V3", "RF1.3V3", "RF2.3V3", "RF3.3V3", "LW1.VCC"),
            Net("SCK", "U1.D52_SCK_PB1", "RF1.SCK", "RF2.SCK", "RF3.SCK"), Net("MOSI", "U1.D51_MOSI_PB2", "RF1.MOSI", "RF2.MOSI", "RF3.MOSI"),
            Net("MISO", "U1.D50_MISO_PB3", "RF1.MISO", "RF2.MISO", "RF3.MISO"), Net("CS1", "U1.D53_SS_PB0", "RF1.NSS"),
            Net("CS2", "U1.D49_PL0", "RF2.NSS"), Net("CS3", "U1.D48_PL1", "RF3.NSS"), Net("IRQ", "U1.D2_PWM_PE4", "RF2.DIO0"),
            Net("TX1", "U1.D18_TX1_PD3", "LW1.RX"), Net("RX1", "U1.D19_RX1_PD2", "LW1.TX"));
        var engine = Load(doc, speed: 10);
        var lines = Lines(engine);

        // Within 0.2 s setup runs and RF1's one packet is sent and received; RF3, set 2,000 km
        // away by distanceM, is beyond reach.
        RunUntil(engine, 0.2);

        // 12 is RF1's register 0x42 printed in hex, and the three OKs answer the RAK3172's
        // commands; register 0x12 reads 0 on RF3, which got nothing, and 8 on RF1 after its
        // transmission.
        Assert.Equal(["12", "OK", "OK", "OK", "RF2 hi", "RF3 0", "RF1 8"], lines.Where(l => !l.StartsWith("+EVT", StringComparison.Ordinal)));
        // The RAK3172 reports one P2P packet ending in 6869, the hex of 'h' and 'i', so it heard
        // RF1 as well.
        Assert.Matches(@"^\+EVT:RXP2P:-\d+:\d+:6869$", Assert.Single(lines, l => l.StartsWith("+EVT", StringComparison.Ordinal)));
    }
}
