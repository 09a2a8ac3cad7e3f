/*
 * Turns one placed part into simulation devices for the digital side: microcontrollers, 74HC
 * logic, displays, bus sensors, radios, propulsion and vehicle models. AddMcuOrPeripheral tries
 * four checks in a fixed order, and the first match builds the device or devices, adds them to the
 * solver and returns true. The checks are an MCU profile, the logic pinout table, the symbol type,
 * then the catalog id. Pins become node numbers through the solver's pin-to-net and net-to-node
 * maps, with -1 for anything unconnected. Parameters come from Param, Text and Flag, which fall
 * back to catalog defaults. Address reads a bus address out of those same text parameters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Mcu;

namespace Bastion.Simulation.Mna;

/// <summary>
/// The digital side of the device library: microcontrollers (every part in the Microcontrollers
/// category with an MCU profile), the 74HC logic ICs, the display modules and the bus sensors they
/// talk to.
/// </summary>
public sealed partial class MnaSolver
{
    /// <summary>Adds the part when it is one of these; false leaves it to the analog library.</summary>
    private bool AddMcuOrPeripheral(ComponentInstance c, ComponentDefinition? def, string id)
    {
        // Setting ComponentId before Add is what lets BuildSolution sum this device's power and
        // currents under the part. Returning the same typed instance lets a caller chain
        // BeginFrame or keep a reference, as the seven-segment case does.
        T Dev<T>(T d) where T : CircuitDevice { d.ComponentId = c.Id; Add(d); return d; }
        // Resolves pin, then net, then node, and gives -1 when the pin is absent, its pin has no
        // net, or the net has no node. A grounded pin gives 0, so callers can tell "wired to
        // ground" from "not wired".
        int Wired(params string[] names) => FindPin(c, names) is { } p && _pinNets.TryGetValue((c.Id, p.PinId), out var net) && _netNodes.TryGetValue(net, out int n) ? n : -1;
        int vcc() => Node(c, "VCC", "VDD", "3V3", "5V");
        int gnd() => Node(c, "GND", "VSS");

        // Both conditions must hold, so a Microcontrollers part without a profile falls through to
        // the later checks and may end up unmatched.
        if (def?.Category == "Microcontrollers" && McuProfile.ForDefinition(def.Id) is { } profile)
        {
            // The MCU gets its own resolver with the same lookup as Wired, keyed by the pin it
            // passes in, so it can map any of its pins at run time.
            var mcu = Dev(new McuDevice(c, def, profile, p => _pinNets.TryGetValue((c.Id, p.PinId), out var net) && _netNodes.TryGetValue(net, out int n) ? n : -1));
            // Firmware is loaded only after the device is added, so the device already has its
            // Owner and ComponentId set when loading runs.
            mcu.LoadFirmware();
            return true;
        }

        // Logic parts are keyed by catalog id. Input and output node arrays keep the pinout's
        // order, with -1 for each unwired pin.
        if (LogicDevice.Pinouts.TryGetValue(id, out var pinout))
        {
            Dev(new LogicDevice
            {
                Part = id, NodeVcc = vcc(), NodeGnd = gnd(),
                InputNodes = pinout.Inputs.Select(n => Wired(n)).ToArray(), OutputNodes = pinout.Outputs.Select(n => Wired(n)).ToArray(),
            });
            return true;
        }

        switch (def?.Symbol)
        {
            case SymbolType.DisplayLcd16x2:
            {
                // "chars" such as "20x4" or "20 x 4" gives 20 columns and 4 rows; text that does
                // not match falls back to a 16x2 display.
                var m = Regex.Match(Text(c, "chars"), @"(\d+)\s*x\s*(\d+)");
                int cols = m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 16, rows = m.Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 2;
                // A part carrying an RS pin is treated as the parallel HD44780 interface;
                // otherwise it is driven over I2C.
                bool parallel = FindPin(c, "RS") is not null;
                // The bus is 8-bit when D0 is wired and 4-bit (D4 to D7) when it is not, so an
                // unwired D0 selects 4-bit mode.
                string[] lines = Wired("D0") >= 0 ? ["D0", "D1", "D2", "D3", "D4", "D5", "D6", "D7"] : ["D4", "D5", "D6", "D7"];
                int[] data = lines.Select(n => Wired(n)).ToArray();
                // In parallel mode the I2C address is 0 and RS, EN and data are set. Over I2C, RS
                // and EN are -1 and data is empty. SDA and SCL are looked up in both modes.
                Dev(new LcdHd44780Device(cols, rows)
                {
                    NodeVcc = vcc(), NodeGnd = gnd(), SupplyAmps = 0.025, MinVolts = 2.7,
                    I2cAddress = parallel ? (byte)0 : Address(c, 0x27), NodeSda = Wired("SDA"), NodeScl = Wired("SCL"),
                    NodeRs = parallel ? Wired("RS") : -1, NodeEn = parallel ? Wired("EN", "E") : -1, NodeData = parallel ? data : [],
                });
                return true;
            }
            case SymbolType.DisplayOled128x64:
            {
                // The resolution follows the same "W x H" pattern, defaulting to 128x64, and the
                // address defaults to 0x3C.
                var m = Regex.Match(Text(c, "resolution"), @"(\d+)\s*x\s*(\d+)");
                Dev(new OledSsd1306Device(m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 128, m.Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 64)
                {
                    NodeVcc = vcc(), NodeGnd = gnd(), SupplyAmps = 0.015, NominalVolts = 3.3,
                    I2cAddress = Address(c, 0x3C), NodeSda = Wired("SDA"), NodeScl = Wired("SCL"),
                });
                return true;
            }
            case SymbolType.DisplayTft:
            {
                // The controller comes from a substring of the catalog id, and any id naming
                // neither of the first two is treated as ST7735.
                string controller = id.Contains("ili9341") ? "ILI9341" : id.Contains("st7789") ? "ST7789" : "ST7735";
                // Default sizes are 240x320 for ILI9341, 240x240 for ST7789 and 128x160 for
                // ST7735. The cast truncates, so a width of 239.9 becomes 239.
                int w = (int)Param(c, "width", controller == "ILI9341" ? 240 : controller == "ST7789" ? 240 : 128);
                int h = (int)Param(c, "height", controller == "ILI9341" ? 320 : controller == "ST7789" ? 240 : 160);
                Dev(new TftDisplayDevice(controller, w, h)
                {
                    NodeVcc = vcc(), NodeGnd = gnd(), SupplyAmps = 0.05, NominalVolts = 3.3,
                    NodeSck = Wired("SCK"), NodeMosi = Wired("MOSI"), NodeCs = Wired("CS"), NodeDc = Wired("DC"),
                    NodeReset = Wired("RST"), NodeLed = Wired("LED"),
                });
                return true;
            }
            case SymbolType.DisplayMatrix:
                Dev(new Max7219MatrixDevice { NodeVcc = vcc(), NodeGnd = gnd(), SupplyAmps = 0.1, NodeDin = Wired("DIN"), NodeClk = Wired("CLK"), NodeCs = Wired("CS") });
                return true;
            case SymbolType.Display7Segment:
            {
                // The display is common-cathode unless the text is "false" in any case, so a
                // missing or empty parameter means common cathode.
                bool commonCathode = !Text(c, "isCommonCathode").Equals("false", StringComparison.OrdinalIgnoreCase);
                int com = Node(c, "COM");
                var leds = new[] { "A", "B", "C", "D", "E", "F", "G", "DP" }.Select(s =>
                {
                    int seg = Node(c, s);
                    // Each segment is its own diode, and the segment and common nodes swap
                    // argument places with the polarity. Forward voltage defaults to 2.0 V.
                    var led = Diode(commonCathode ? seg : com, commonCathode ? com : seg, Param(c, "forwardVoltage", 2.0), 20e-3, 2.0);
                    return Dev(led);
                }).ToArray();
                // The segment diodes are already added one by one, so this device carries no
                // supply nodes (-1) and only holds the eight LEDs.
                Dev(new SevenSegmentDevice { NodeVcc = -1, NodeGnd = -1, Segments = leds });
                return true;
            }
            case SymbolType.SensorMpu6050:
                Dev(new Mpu6050Device { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeAd0 = Wired("AD0"), NodeSda = Wired("SDA"), NodeScl = Wired("SCL") }).BeginFrame();
                return true;
            case SymbolType.TransceiverLoraSx1276:
                Dev(new Sx1276Device
                {
                    NodeVcc = vcc(), NodeGnd = gnd(), NodeSck = Wired("SCK"), NodeMosi = Wired("MOSI"), NodeCs = Wired("NSS"),
                    NodeDio0 = Wired("DIO0"), NodeReset = Wired("RST"), ResetFrequencyHz = Param(c, "frequencyHz", 915e6),
                    ResetBandwidthHz = Param(c, "bandwidthKhz", 125) * 1e3, ResetSf = (int)Param(c, "spreadingFactor", 7),
                    DistanceMeters = Param(c, "distanceM", 500.0), AntennaGainDbi = Param(c, "antennaGainDbi", 2.0),
                });
                return true;
            case SymbolType.SensorGpsNeo6m:
                Dev(new Neo6mGpsDevice
                {
                    Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeRx = Wired("RX"), NodeTx = Wired("TX"),
                    BaudRate = (int)Param(c, "baudRate", 9600),
                }).BeginFrame();
                return true;
        }

        // The sensors, the drone and marine parts and the LoRaWAN modules: generic symbols, told apart by their catalog id.
        switch (id)
        {
            // Both modules share one block. The supply rule set differs: a RAK3172 gets an upper
            // destroy limit, an RN2483 a minimum voltage. The baud rate is set afterwards through
            // the common base type.
            case "std:lorawan_rak3172" or "std:lorawan_rn2483":
            {
                bool rak = id == "std:lorawan_rak3172";
                LoraWanNodeDevice node = rak
                    ? new Rak3172Device { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeRx = Wired("RX"), NodeTx = Wired("TX"), NodeRst = Wired("RST"), DestroyAboveVolts = 4.0 }
                    : new Rn2483Device { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeRx = Wired("RX"), NodeTx = Wired("TX"), NodeRst = Wired("RST"), MinVolts = 2.1 };
                // Baud defaults to 115200 for the RAK3172 and 57600 for the RN2483.
                node.BaudRate = (int)Param(c, "baud", rak ? 115200 : 57600);
                Dev(node);
                return true;
            }
            case "std:lorawan_gateway":
                Dev(new LoraWanGatewayDevice(c) { NodeVcc = vcc(), NodeGnd = gnd() });
                return true;
            case "std:propulsion_unit":
            case "std:underwater_thruster":
            {
                bool thruster = id == "std:underwater_thruster";
                string medium = Text(c, "medium").ToLowerInvariant();
                // The prop diameter is entered in inches and converted to meters, so the default
                // 10 in gives 0.254 m.
                double diameter = Param(c, "propDiameterIn", thruster ? 2.5 : 10) * 0.0254;
                // With the default 0.254 m prop, inertia is 5e-6 + 0.02 * 0.254^4 ≈ 5e-6 + 8.3e-5
                // ≈ 8.8e-5. Density is 1000 if "medium" mentions water, 1.225 if it mentions air,
                // else "medium" read as a number (1000 for a thruster, 1.225 otherwise).
                Dev(new PropulsionUnitDevice
                {
                    NodeSupply = Node(c, "VBAT"), NodeGnd = gnd(), NodeSignal = Node(c, "SIG"),
                    Kv = Param(c, "kv", thruster ? 400 : 920), ResistanceOhms = Param(c, "resistanceOhms", thruster ? 0.25 : 0.12),
                    NoLoadAmps = Param(c, "noLoadAmps", 0.5), PropDiameterM = diameter,
                    Ct = Param(c, "ct", thruster ? 0.30 : 0.11), Cp = Param(c, "cp", thruster ? 0.12 : 0.045),
                    Density = medium.Contains("water") ? 1000 : medium.Contains("air") ? 1.225 : Param(c, "medium", thruster ? 1000 : 1.225),
                    // Rotor plus propeller, unless given.
                    Inertia = Param(c, "inertia", 5e-6 + 0.02 * Math.Pow(diameter, 4)),
                    LowVoltageCutoff = Param(c, "lowVoltageCutoffV", 0), Bidirectional = Flag(c, "bidirectional", false),
                });
                return true;
            }
            case "std:vehicle_dynamics":
                // Kind is "boat" or "rov" only when the trimmed, lowercased text is exactly one of
                // them; anything else becomes "quadcopter". Motors "m1, m2;m3" splits into three
                // names, since empty entries are dropped.
                Dev(new VehicleDynamicsDevice
                {
                    Component = c, Kind = Text(c, "type").Trim().ToLowerInvariant() is var kind and ("boat" or "rov") ? kind : "quadcopter",
                    Motors = Text(c, "motors").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries),
                    MassKg = Param(c, "massKg", 1.2), ArmLengthM = Param(c, "armLengthM", 0.225),
                    Imu = Text(c, "imu").Trim(), Baro = Text(c, "baro").Trim(), Compass = Text(c, "compass").Trim(),
                    Gps = Text(c, "gps").Trim(), Depth = Text(c, "depth").Trim(),
                }).BeginFrame();
                return true;
            case "std:rc_receiver":
                // The channel array holds CH1 to CH6, with index 0 being CH1 and -1 for an unwired
                // channel.
                Dev(new RcReceiverDevice { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeChannels = Enumerable.Range(1, 6).Select(i => Wired("CH" + i)).ToArray() }).BeginFrame();
                return true;
            case "std:sik_radio":
                Dev(new SikRadioDevice { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeRx = Wired("RX"), NodeTx = Wired("TX"), BaudRate = (int)Param(c, "baud", 57600) }).BeginFrame();
                return true;
            case "std:mavlink_gcs":
                Dev(new MavlinkGcsDevice { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeRx = Wired("RX"), NodeTx = Wired("TX"), BaudRate = (int)Param(c, "baud", 57600) }).BeginFrame();
                return true;
            case "std:sim800l":
                Dev(new Sim800lDevice { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeRx = Wired("RX"), NodeTx = Wired("TX") }).BeginFrame();
                return true;
            case "std:bmp280":
                Dev(new Bmp280Device { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeSda = Wired("SDA"), NodeScl = Wired("SCL"), NodeSdo = Wired("SDO"), NodeCsb = Wired("CSB") });
                return true;
            case "std:bme680":
                // VIN is preferred only when it resolves above 0, so a VIN wired to ground falls
                // back to vcc() just as an unwired one does. The bus lines are read from the SDI
                // and SCK pins.
                Dev(new Bme680Device { Component = c, NodeVcc = Wired("VIN") > 0 ? Wired("VIN") : vcc(), NodeGnd = gnd(), NodeSda = Wired("SDI"), NodeScl = Wired("SCK"), NodeSdo = Wired("SDO") });
                return true;
            case "std:ds18b20":
                Dev(new Ds18b20Device(c.Id) { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeDq = Wired("DQ"), MinVolts = 3.0, NominalVolts = 5.0 });
                return true;
            case "std:hc_sr04":
                Dev(new HcSr04Device { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeTrig = Wired("TRIG"), NodeEcho = Wired("ECHO"), SupplyAmps = 0.015, NominalVolts = 5.0, MinVolts = 4.0 });
                return true;
            case "std:qmc5883l":
                Dev(new Qmc5883lDevice { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeSda = Wired("SDA"), NodeScl = Wired("SCL"), NodeDrdy = Wired("DRDY") });
                return true;
            case "std:ms5837_depth":
                Dev(new Ms5837Device { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeSda = Wired("SDA"), NodeScl = Wired("SCL") });
                return true;
            case "std:ir_transceiver":
                Dev(new IrTransceiverDevice { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeIn = Wired("IN"), NodeOut = Wired("OUT"), SupplyAmps = 0.02, NominalVolts = 5.0, MinVolts = 2.5 });
                return true;
            case "std:rotary_encoder":
                Dev(new RotaryEncoderDevice { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeClk = Wired("CLK"), NodeDt = Wired("DT"), NodeSw = Wired("SW"), SupplyAmps = 0, MinVolts = 1.0 });
                return true;
            case "std:ws2812":
                Dev(new Ws2812Device { Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeDin = Wired("DIN"), NodeDout = Wired("DOUT"), NominalVolts = 5.0, MinVolts = 3.0 });
                return true;
            case "std:mcp23017":
                Dev(new Mcp23017Device
                {
                    Component = c, NodeVcc = vcc(), NodeGnd = gnd(), NodeSda = Wired("SDA"), NodeScl = Wired("SCL"),
                    NodePorts = new[] { "GPA", "GPB" }.SelectMany(port => Enumerable.Range(0, 8).Select(i => Wired(port + i))).ToArray(),
                    NodeIntA = Wired("INTA"), NodeIntB = Wired("INTB"), NodeReset = Wired("/RST"), NodeA0 = Wired("A0"), NodeA1 = Wired("A1"), NodeA2 = Wired("A2"),
                });
                return true;
        }
        // Reached when no profile, pinout, symbol case or catalog id matched.
        return false;
    }

    /// <summary>A text parameter: the instance's own, else its catalog default (as <see cref="Param"/>), else empty.</summary>
    public static string Text(ComponentInstance c, string key)
        => Convert.ToString(RawParam(c, key), CultureInfo.InvariantCulture) ?? "";

    /// <summary>A bus address from the part's "i2cAddress" (or "address", or the "interface" text, "I2C (0x27)").</summary>
    private static byte Address(ComponentInstance c, byte fallback)
    {
        // Keys are tried in this order, and the first one that yields a usable address wins.
        foreach (var key in new[] { "i2cAddress", "address", "interface" })
        {
            var t = Text(c, key);
            // A hex form anywhere in the text, such as "I2C (0x27)", gives 0x27 = 39. Only the one
            // or two hex digits right after "0x" are read.
            var m = Regex.Match(t, @"0x([0-9A-Fa-f]{1,2})");
            if (m.Success) return byte.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // A plain decimal such as "39" is accepted when it fits a byte and is above 0. "0" and
            // other text go on to the next key.
            if (byte.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte b) && b > 0) return b;
        }
        // Used when none of the three keys gives an address.
        return fallback;
    }
}
