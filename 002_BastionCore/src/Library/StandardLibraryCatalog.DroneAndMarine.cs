/*
 * Seeds the standard catalog with drone, marine, hierarchy and LoRaWAN part definitions, and
 * provides two helpers that build pin data for microcontroller parts. SeedDroneAndMarineParts
 * hands each ComponentDefinition, identified by its "std:" Id, to AddOrUpdateComponent, with pin
 * coordinates given as offsets from the symbol's center. BuildMegaPortPins turns a local
 * pin-name-to-function table into an ordered list of (port, bit, function) tuples for the
 * ATmega2560. Stm32F4Definition generates GPIO pins from a string of port letters and names them
 * from the Stm32F4Functions table. It then splits the pins across the two sides of the symbol and
 * sizes the symbol to fit the taller side.
 */
using Bastion.Core.Models;
namespace Bastion.Core.Library
{
    /// <summary>
    /// Built-in catalog of common discrete parts and generic ICs, with default values,
    /// MPNs and SPICE-style parameters suitable for design-stage simulation.
    /// </summary>
    public static partial class StandardLibraryCatalog
    {
        /// <summary>
        /// Drone and marine parts (QMC5883L, MS5837, SIM800L, SiK radio, LiPo, RC receiver,
        /// propulsion, vehicle dynamics), hierarchical sheet parts, a MAVLink ground station
        /// and LoRaWAN modules with a gateway. Added through AddOrUpdateComponent so the
        /// catalog can be re-seeded on update.
        /// </summary>
        private static void SeedDroneAndMarineParts()
        {
            // Pin x offsets sit at plus or minus half the Width, so with Width 60 the pins lie on
            // the body edges at -30 and 30. The four left pins are 15 units apart (-23, -8, 7,
            // 22), and DRDY is the only pin on the right. This sensor and the MS5837 below are
            // filed under "Displays & Sensors", while the other parts here use "Drone & Marine" or
            // "Hierarchy". Default parameter values are boxed as their literal types, so 48.0 is
            // stored as a double.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:qmc5883l", Name = "QMC5883L 3-Axis Magnetometer (compass)", Category = "Displays & Sensors", SubCategory = "Sensors", Description = "I2C 3-axis magnetometer (0x0D): heading for drones and boats. Parameters: headingDeg, fieldUt, inclinationDeg.", DefaultValue = "QMC5883L", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 60, Height = 90, Pins = new List<PinDefinition> { new("VCC", "VCC", ElectricalType.PowerIn, -30, -23), new("GND", "GND", ElectricalType.PowerIn, -30, -8), new("SCL", "SCL", ElectricalType.Input, -30, 7), new("SDA", "SDA", ElectricalType.Bidirectional, -30, 22), new("DRDY", "DRDY", ElectricalType.Output, 30, -23) }, DefaultParameters = new Dictionary<string, object> { ["headingDeg"] = 0.0, ["fieldUt"] = 48.0, ["inclinationDeg"] = 60.0 } });
            // The symbol is the same 60 x 90 body as the magnetometer with the same left-column
            // pin positions, but it has no right-side pin. The default waterDensity of 1025.0 is a
            // double, and depthM starts at 0.0.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:ms5837_depth", Name = "MS5837-30BA Depth / Pressure Sensor", Category = "Displays & Sensors", SubCategory = "Sensors", Description = "Waterproof 30 bar I2C pressure and temperature sensor (0x76) for depth hold on underwater vehicles. Parameters: depthM, tempC, waterDensity.", DefaultValue = "MS5837", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 60, Height = 90, Pins = new List<PinDefinition> { new("VCC", "VCC", ElectricalType.PowerIn, -30, -23), new("GND", "GND", ElectricalType.PowerIn, -30, -8), new("SCL", "SCL", ElectricalType.Input, -30, 7), new("SDA", "SDA", ElectricalType.Bidirectional, -30, 22) }, DefaultParameters = new Dictionary<string, object> { ["depthM"] = 0.0, ["tempC"] = 15.0, ["waterDensity"] = 1025.0 } });
            // Width 70 puts the pins at x = -35 and 35, with three rows per side at y -15, 0 and
            // 15. simPresent is stored as the string "true", not a bool, so code that reads it
            // must handle it as text. The defaults also carry an "operator" entry that the
            // Description's parameter list does not name.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:sim800l", Name = "SIM800L GSM/GPRS Modem", Category = "Drone & Marine", SubCategory = "Communication", Description = "Quad-band GSM modem with AT commands over UART (auto-baud). Supply 3.4-4.4 V, 2 A transmit bursts. Parameters: simPresent, signalDbm, registrationDelayS.", DefaultValue = "SIM800L", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 70, Height = 80, Pins = new List<PinDefinition> { new("VCC", "VCC (3.4-4.4V)", ElectricalType.PowerIn, -35, -15), new("GND", "GND", ElectricalType.PowerIn, -35, 0), new("RST", "RST", ElectricalType.Input, -35, 15), new("TX", "TXD", ElectricalType.Output, 35, -15), new("RX", "RXD", ElectricalType.Input, 35, 0), new("NET", "NET", ElectricalType.Output, 35, 15) }, DefaultParameters = new Dictionary<string, object> { ["simPresent"] = "true", ["signalDbm"] = -75.0, ["registrationDelayS"] = 6.0, ["operator"] = "Bastion Mobile" } });
            // networkId is a string ("25") while frequencyMHz and txPowerDbm are doubles and baud
            // is an int (57600). Per the Description, two radios pair when their networkId strings
            // match, so two freshly placed radios share "25" and link by default. The four pins
            // sit in two rows per side at y -8 and 7.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:sik_radio", Name = "SiK Telemetry Radio (433/915 MHz)", Category = "Drone & Marine", SubCategory = "Communication", Description = "Serial telemetry radio pair (3DR/SiK style). Radios with the same networkId form a link; range follows the Friis path-loss budget. Parameters: networkId, frequencyMHz, txPowerDbm, distanceM, baud.", DefaultValue = "SiK 433", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 70, Height = 70, Pins = new List<PinDefinition> { new("VCC", "VCC (5V)", ElectricalType.PowerIn, -35, -8), new("GND", "GND", ElectricalType.PowerIn, -35, 7), new("TX", "TX", ElectricalType.Output, 35, -8), new("RX", "RX", ElectricalType.Input, 35, 7) }, DefaultParameters = new Dictionary<string, object> { ["networkId"] = "25", ["frequencyMHz"] = 433.0, ["txPowerDbm"] = 20.0, ["distanceM"] = 100.0, ["baud"] = 57600 } });
            // The two terminals are both PowerOut and sit on opposite edges (x -30 and 30) at y 0.
            // The DefaultValue text "3S 2200mAh" is a separate literal from cells = 3 (an int) and
            // capacityMah = 2200.0, so editing one does not change the other. soc and
            // timeAcceleration both start at 1.0.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:lipo_battery", Name = "LiPo Battery Pack", Category = "Drone & Marine", SubCategory = "Power", Description = "Lithium-polymer pack with a state-of-charge dependent open-circuit voltage and rising internal resistance. Parameters: cells, capacityMah, cellResistanceMilliohm, maxDischargeC, soc, timeAcceleration.", DefaultValue = "3S 2200mAh", Prefix = "BT", Symbol = SymbolType.GenericIc, Width = 60, Height = 50, Pins = new List<PinDefinition> { new("+", "+", ElectricalType.PowerOut, -30, 0), new("-", "-", ElectricalType.PowerOut, 30, 0) }, DefaultParameters = new Dictionary<string, object> { ["cells"] = 3, ["capacityMah"] = 2200.0, ["cellResistanceMilliohm"] = 15.0, ["maxDischargeC"] = 30.0, ["soc"] = 1.0, ["timeAcceleration"] = 1.0 } });
            // Eight pins are spaced 15 apart from y -38 to 37, which fits inside the 120-high body
            // (plus or minus 60). Channel pulses are ints in microseconds: ch3 (throttle) defaults
            // to 1000, the low end of the 1000-2000 range, and the other channels default to the
            // 1500 midpoint. signalLost is the string "false".
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:rc_receiver", Name = "RC Receiver (6 channel, PWM outputs)", Category = "Drone & Marine", SubCategory = "Communication", Description = "2.4 GHz RC receiver with six 1000-2000 us servo pulse outputs every 20 ms. Parameters: ch1..ch6 (microseconds), signalLost.", DefaultValue = "6CH RX", Prefix = "U", Symbol = SymbolType.GenericIc, Width = 70, Height = 120, Pins = new List<PinDefinition> { new("VCC", "VCC (5V)", ElectricalType.PowerIn, -35, -38), new("GND", "GND", ElectricalType.PowerIn, -35, -23), new("CH1", "CH1 roll", ElectricalType.Output, 35, -38), new("CH2", "CH2 pitch", ElectricalType.Output, 35, -23), new("CH3", "CH3 throttle", ElectricalType.Output, 35, -8), new("CH4", "CH4 yaw", ElectricalType.Output, 35, 7), new("CH5", "CH5 aux", ElectricalType.Output, 35, 22), new("CH6", "CH6 aux", ElectricalType.Output, 35, 37) }, DefaultParameters = new Dictionary<string, object> { ["ch1"] = 1500, ["ch2"] = 1500, ["ch3"] = 1000, ["ch4"] = 1500, ["ch5"] = 1500, ["ch6"] = 1500, ["signalLost"] = "false" } });
            // The DefaultValue "920KV 10in" mirrors kv = 920.0 and propDiameterIn = 10.0 but is
            // not derived from them. The defaults also include noLoadAmps and lowVoltageCutoffV,
            // which the Description's parameter list does not name. SIG is the only pin on the
            // right.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:propulsion_unit", Name = "Brushless Motor + ESC + Propeller", Category = "Drone & Marine", SubCategory = "Propulsion", Description = "Multicopter propulsion unit: ESC (servo-pulse throttle, arming), brushless motor (Kv, resistance, inertia) and propeller (thrust and torque from Ct/Cp). Telemetry: rpm, thrust, current. Parameters: kv, resistanceOhms, propDiameterIn, ct, cp, medium.", DefaultValue = "920KV 10in", Prefix = "M", Symbol = SymbolType.GenericIc, Width = 70, Height = 60, Pins = new List<PinDefinition> { new("VBAT", "VBAT", ElectricalType.PowerIn, -35, -8), new("GND", "GND", ElectricalType.PowerIn, -35, 7), new("SIG", "SIG", ElectricalType.Input, 35, -8) }, DefaultParameters = new Dictionary<string, object> { ["kv"] = 920.0, ["resistanceOhms"] = 0.12, ["noLoadAmps"] = 0.5, ["propDiameterIn"] = 10.0, ["ct"] = 0.11, ["cp"] = 0.045, ["lowVoltageCutoffV"] = 0.0 } });
            // Uses the same pin ids and positions (VBAT, GND, SIG) and the same Prefix "M" as
            // std:propulsion_unit, so either part fits the same wiring. bidirectional is a real
            // bool (false), unlike the string flags on other parts. The defaults pair lower Kv
            // (400.0) and higher ct/cp with a 2.5 in propeller.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:underwater_thruster", Name = "Underwater Thruster (BLDC + ESC)", Category = "Drone & Marine", SubCategory = "Propulsion", Description = "Sealed brushless thruster with ESC for sea drones: same model as the propulsion unit but with water as the medium (rho 1000), a small propeller and lower Kv.", DefaultValue = "T200 thruster", Prefix = "M", Symbol = SymbolType.GenericIc, Width = 70, Height = 60, Pins = new List<PinDefinition> { new("VBAT", "VBAT", ElectricalType.PowerIn, -35, -8), new("GND", "GND", ElectricalType.PowerIn, -35, 7), new("SIG", "SIG", ElectricalType.Input, 35, -8) }, DefaultParameters = new Dictionary<string, object> { ["kv"] = 400.0, ["resistanceOhms"] = 0.25, ["propDiameterIn"] = 2.5, ["ct"] = 0.30, ["cp"] = 0.12, ["bidirectional"] = false, ["lowVoltageCutoffV"] = 0.0 } });
            // motors is one comma-separated string of designators ("M1,M2,M3,M4"); the "M" matches
            // the Prefix of both propulsion parts, so the first four placed units would carry
            // these names. imu, baro, compass and gps likewise name other parts by designator. The
            // single FRAME pin is Passive and sits at (0, 25), the bottom edge of the 50-high
            // body.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:vehicle_dynamics", Name = "Vehicle Dynamics (quadcopter / boat / ROV)", Category = "Drone & Marine", SubCategory = "Vehicle", Description = "Rigid-body model of the vehicle the propulsion units push (no electrical pins). Reads thrust/torque of the units listed in 'motors', integrates attitude, altitude and position, and feeds the sensors named in imu/baro/compass/gps/depth. type: quadcopter, boat or rov.", DefaultValue = "quadcopter 1.2 kg", Prefix = "V", Symbol = SymbolType.GenericIc, Width = 90, Height = 50, Pins = new List<PinDefinition> { new("FRAME", "frame (mechanical)", ElectricalType.Passive, 0, 25) }, DefaultParameters = new Dictionary<string, object> { ["type"] = "quadcopter", ["motors"] = "M1,M2,M3,M4", ["massKg"] = 1.2, ["armLengthM"] = 0.225, ["imu"] = "IMU1", ["baro"] = "BARO1", ["compass"] = "MAG1", ["gps"] = "GPS1", ["windEastMs"] = 0.0, ["windNorthMs"] = 0.0 } });
            // SHEET is the only pin declared here, placed at x = -60, the left edge of the
            // 120-wide body. The Description says the usable pins come from the child schematic's
            // sheet ports, matched by name.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:sheet_block", Name = "Hierarchical Sheet", Category = "Hierarchy", SubCategory = "Sheets", Description = "Stands for another schematic file (parameter 'file'). Its pins are the child schematic's sheet ports, matched by name; the simulator expands the block into the parent netlist (parts become <block>/<part>). Use Insert > Hierarchical Sheet to create one with the right pins.", DefaultValue = "sheet.eda.json", Prefix = "SH", Symbol = SymbolType.GenericIc, Width = 120, Height = 80, Pins = new List<PinDefinition> { new("SHEET", "SHEET", ElectricalType.Passive, -60, 0) }, DefaultParameters = new Dictionary<string, object> { ["file"] = "" } });
            // The single bidirectional pin P sits at the symbol origin (0, 0) of a 50 x 20 body.
            // Both DefaultValue and the name parameter are "PORT", and direction defaults to "io".
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:sheet_port", Name = "Sheet Port", Category = "Hierarchy", SubCategory = "Sheets", Description = "Marks a net of this schematic as a connection point when the schematic is used as a hierarchical sheet. 'name' is the pin name seen on the parent's sheet block; direction is in, out or io.", DefaultValue = "PORT", Prefix = "P", Symbol = SymbolType.GenericIc, Width = 50, Height = 20, Pins = new List<PinDefinition> { new("P", "P", ElectricalType.Bidirectional, 0, 0) }, DefaultParameters = new Dictionary<string, object> { ["name"] = "PORT", ["direction"] = "io" } });
            // All four pins sit on the left at x -35, 15 apart from y -23 to 22, with TX and RX
            // below the supply pins. baud is the int 57600, and armRequest is the int -1, which
            // the Description defines as "no request".
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:mavlink_gcs", Name = "MAVLink Ground Station (serial)", Category = "Drone & Marine", SubCategory = "Telemetry", Description = "Ground control station on a serial port: decodes MAVLink v1/v2 frames (CRC with CRC_EXTRA, sequence gaps, signed frames skipped) for HEARTBEAT, SYS_STATUS, ATTITUDE, GLOBAL_POSITION_INT, VFR_HUD and STATUSTEXT, reports link state, attitude, position and battery, and sends its own 1 Hz heartbeat. Parameter armRequest (-1 none, 1 arm, 0 disarm) makes it send COMMAND_LONG arm/disarm once a second until the vehicle's heartbeat shows the state; COMMAND_ACK is decoded. Wire its RX to the vehicle controller's UART TX (and TX to RX); set the baud rate to match.", DefaultValue = "57600 baud", Prefix = "GCS", Symbol = SymbolType.GenericIc, Width = 70, Height = 60, Pins = new List<PinDefinition> { new("VCC", "VCC", ElectricalType.PowerIn, -35, -23), new("GND", "GND", ElectricalType.PowerIn, -35, -8), new("TX", "TX", ElectricalType.Output, -35, 7), new("RX", "RX", ElectricalType.Input, -35, 22) }, DefaultParameters = new Dictionary<string, object> { ["baud"] = 57600, ["armRequest"] = -1 } });

            AddOrUpdateComponent(new ComponentDefinition { Id = "std:lorawan_rak3172", Name = "LoRaWAN Module (RAK3172 AT commands)", Category = "Drone & Marine", SubCategory = "Communication", Description = "LoRaWAN 1.0.x class A end-device module with the RAK3172 AT command set on a UART (AT+NJM, AT+DEVEUI, AT+APPKEY, AT+BAND, AT+DR, AT+JOIN, AT+SEND=port:hex, +EVT: lines). Real join request / accept and data frames (AES-CMAC MIC, payload cipher), regional channel plans (EU868, US915, AU915, AS923, IN865, KR920), receive windows, duty-cycle limit, confirmed uplinks and time on air. Device classes A / B / C (AT+CLASS, class B ping slots follow the gateway beacon every 128 s, AT+PGSLOT) and a raw peer-to-peer mode (AT+NWM=0, AT+P2P, AT+PSEND, AT+PRECV) that talks to other modules and to SX1276 radios on the same schematic. Needs a std:lorawan_gateway on the same schematic with the same AppKey and region (LoRaWAN mode). Supply 2.0-3.6 V (a 5 V supply destroys it). MAC layer: ADR (AT+ADR=1: the network lowers the spreading factor and power when the link has margin and the node follows LinkADRReq, channel masks included), AT+LINKCHECK (+EVT:LINKCHECK:margin,gateways), DevStatus (batteryLevel). Parameters: region, devEui, appEui, appKey, abp (+ devAddr, nwkSKey, appSKey), dataRate, distanceM, antennaGainDbi, batteryLevel, baud.", DefaultValue = "RAK3172 EU868", Prefix = "LW", Symbol = SymbolType.GenericIc, Width = 70, Height = 80, Pins = new List<PinDefinition> { new("VCC", "VCC (3.3V)", ElectricalType.PowerIn, -35, -23), new("GND", "GND", ElectricalType.PowerIn, -35, -8), new("TX", "TX", ElectricalType.Output, -35, 7), new("RX", "RX", ElectricalType.Input, -35, 22), new("RST", "RST", ElectricalType.Input, 35, -23) }, DefaultParameters = new Dictionary<string, object> { ["region"] = "EU868", ["devEui"] = "701DAF2693E7CB50", ["appEui"] = "0000000000000000", ["appKey"] = "2BE6DA3F553820CB2FF91549DB8ADF54", ["abp"] = false, ["dataRate"] = -1, ["distanceM"] = 500.0, ["antennaGainDbi"] = 2.0, ["baud"] = 115200 } });
            // Pin ids and positions are identical to the RAK3172 part, and so are the default
            // region, appEui and appKey. Only the devEui and the baud (57600 instead of 115200)
            // differ, so both modules can sit beside one default gateway under distinct device
            // EUIs.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:lorawan_rn2483", Name = "LoRaWAN Module (RN2483 commands)", Category = "Drone & Marine", SubCategory = "Communication", Description = "LoRaWAN class A module with the Microchip RN2483 ASCII command set on a UART (sys get ver, mac set deveui / appeui / appkey, mac join otaa|abp, mac tx cnf|uncnf port hex; replies ok, accepted, denied, mac_tx_ok, mac_rx, mac_err). Same LoRaWAN stack as the RAK3172 module: real join and data frames, regional plans, receive windows, duty cycle. Supply 2.1-3.6 V. Parameters: region (868 / 915), devEui, appEui, appKey, abp, dataRate, distanceM, baud.", DefaultValue = "RN2483 868", Prefix = "LW", Symbol = SymbolType.GenericIc, Width = 70, Height = 80, Pins = new List<PinDefinition> { new("VCC", "VCC (3.3V)", ElectricalType.PowerIn, -35, -23), new("GND", "GND", ElectricalType.PowerIn, -35, -8), new("TX", "TX", ElectricalType.Output, -35, 7), new("RX", "RX", ElectricalType.Input, -35, 22), new("RST", "RST", ElectricalType.Input, 35, -23) }, DefaultParameters = new Dictionary<string, object> { ["region"] = "EU868", ["devEui"] = "0065A04C9E6D2372", ["appEui"] = "0000000000000000", ["appKey"] = "2BE6DA3F553820CB2FF91549DB8ADF54", ["abp"] = false, ["dataRate"] = -1, ["distanceM"] = 500.0, ["antennaGainDbi"] = 2.0, ["baud"] = 57600 } });
            // Only the two supply pins exist, at y -8 and 7, because the gateway reaches nodes
            // through the link budget rather than through wires. txPowerDbm (-1.0) and backhaul
            // (1.0) are doubles, while adr, adrHistory, downlinkPort and downlinkConfirmed are
            // ints. distanceM is 500.0, the same as the module defaults.
            AddOrUpdateComponent(new ComponentDefinition { Id = "std:lorawan_gateway", Name = "LoRaWAN Gateway + Network Server", Category = "Drone & Marine", SubCategory = "Communication", Description = "A LoRaWAN gateway with a built-in network server. It hears the nodes on the schematic through the link budget (free-space path loss, SNR limit of the spreading factor, regional channel plan), validates join requests against its AppKey (MIC and DevNonce replay check), assigns DevAddr and session keys, verifies data frames (MIC, frame counter), decrypts payloads, acknowledges confirmed uplinks and delivers queued downlinks in RX1 or RX2. Telemetry: uplinks, joins, rejected joins, bad MICs, replays, RSSI / SNR, last port and payload size. Change downlinkHex (and downlinkPort) while running to queue an application downlink for the next device that transmits. Parameters: region, appKey, joinEui (empty = any), distanceM, antennaGainDbi, txPowerDbm (-1 = region default), backhaul (1 = online), downlinkHex, downlinkPort, downlinkConfirmed, abpDevAddr / abpNwkSKey / abpAppSKey (pre-registers an ABP device). Adaptive data rate (adr, adrHistory uplinks, adrMarginDb install margin; 3 dB per step: faster data rate first, then less power), link checks and device-status polling (devStatusEvery). Supply 5 V.", DefaultValue = "Gateway EU868", Prefix = "GW", Symbol = SymbolType.GenericIc, Width = 70, Height = 50, Pins = new List<PinDefinition> { new("VCC", "VCC (5V)", ElectricalType.PowerIn, -35, -8), new("GND", "GND", ElectricalType.PowerIn, -35, 7) }, DefaultParameters = new Dictionary<string, object> { ["region"] = "EU868", ["appKey"] = "2BE6DA3F553820CB2FF91549DB8ADF54", ["joinEui"] = "", ["distanceM"] = 500.0, ["antennaGainDbi"] = 3.0, ["txPowerDbm"] = -1.0, ["backhaul"] = 1.0, ["downlinkHex"] = "", ["downlinkPort"] = 1, ["downlinkConfirmed"] = 0, ["adr"] = 1, ["adrHistory"] = 20, ["adrMarginDb"] = 10.0, ["devStatusEvery"] = 0 } });
        }

        /// <summary>
        /// The 86 port pins of the ATmega2560 (PORTA..PORTL without PORTI; PORTG has six pins),
        /// each with its port name ("PA".."PL"), its bit number (0-7) and its alternate function
        /// (SDA/SCL, RXD0/TXD0, SS/SCK/MOSI/MISO, AD0..AD7, ADC0..ADC15, timer pins), empty where
        /// none is listed.
        /// </summary>
        private static (string Port, int Bit, string Function)[] BuildMegaPortPins()
        {
            // Maps a pin name such as "PD0" to its alternate function. Pins missing from the table
            // (all of port C, PG3, PG4, PJ3 to PJ7, PL6, PL7) fall through to "" in the loop
            // below.
            var f = new Dictionary<string, string>
            {
                ["PA0"] = "AD0", ["PA1"] = "AD1", ["PA2"] = "AD2", ["PA3"] = "AD3",
                ["PA4"] = "AD4", ["PA5"] = "AD5", ["PA6"] = "AD6", ["PA7"] = "AD7",
                ["PB0"] = "SS", ["PB1"] = "SCK", ["PB2"] = "MOSI", ["PB3"] = "MISO",
                ["PB4"] = "OC2A", ["PB5"] = "OC1A", ["PB6"] = "OC1B", ["PB7"] = "OC0A",
                ["PD0"] = "SCL", ["PD1"] = "SDA", ["PD2"] = "RXD1", ["PD3"] = "TXD1",
                ["PD4"] = "ICP1", ["PD5"] = "XCK1", ["PD6"] = "T1", ["PD7"] = "T0",
                ["PE0"] = "RXD0", ["PE1"] = "TXD0", ["PE2"] = "AIN0", ["PE3"] = "OC3A",
                ["PE4"] = "OC3B", ["PE5"] = "OC3C", ["PE6"] = "T3", ["PE7"] = "ICP3",
                ["PF0"] = "ADC0", ["PF1"] = "ADC1", ["PF2"] = "ADC2", ["PF3"] = "ADC3",
                ["PF4"] = "ADC4", ["PF5"] = "ADC5", ["PF6"] = "ADC6", ["PF7"] = "ADC7",
                ["PG0"] = "WR", ["PG1"] = "RD", ["PG2"] = "ALE", ["PG5"] = "OC0B",
                ["PH0"] = "RXD2", ["PH1"] = "TXD2", ["PH2"] = "XCK2", ["PH3"] = "OC4A",
                ["PH4"] = "OC4B", ["PH5"] = "OC4C", ["PH6"] = "OC2B", ["PH7"] = "T4",
                ["PJ0"] = "RXD3", ["PJ1"] = "TXD3", ["PJ2"] = "XCK3",
                ["PK0"] = "ADC8", ["PK1"] = "ADC9", ["PK2"] = "ADC10", ["PK3"] = "ADC11",
                ["PK4"] = "ADC12", ["PK5"] = "ADC13", ["PK6"] = "ADC14", ["PK7"] = "ADC15",
                ["PL0"] = "ICP4", ["PL1"] = "ICP5", ["PL2"] = "T5", ["PL3"] = "OC5A",
                ["PL4"] = "OC5B", ["PL5"] = "OC5C"
            };
            // Entries are appended in port-then-bit order, which becomes the order of the returned
            // array.
            var pins = new List<(string Port, int Bit, string Function)>();
            // The letters skip I, and the loop gives G only bits 0 to 5. PA0 to PF7 therefore fill
            // indexes 0 to 47, PG0 to PG5 fill 48 to 53, and PH0 lands at 54 instead of 56.
            const string ports = "ABCDEFGHJKL";
            for (var p = 0; p < ports.Length; p++)
            for (var bit = 0; bit < (ports[p] == 'G' ? 6 : 8); bit++)
            {
                // The key joins the port letter and the bit, e.g. port 'D' and bit 0 give "PD0",
                // which looks up "SCL".
                var key = $"P{ports[p]}{bit}";
                // Port holds only the port ("PA"), and Bit holds the bit. A pin without an
                // entry in f gets "" rather than null, so callers can test for length.
                pins.Add(($"P{ports[p]}", bit, f.TryGetValue(key, out var fn) ? fn : ""));
            }
            // The array holds 86 tuples in the order they were added.
            return pins.ToArray();
        }

        /// <summary>
        /// Builds a microcontroller definition whose GPIO pins come from the port letters in ports,
        /// 16 per port. Each pin's name gains a function suffix from Stm32F4Functions, and the pins
        /// are laid out on two sides of a 110-wide symbol. Pin positions start at (0, 0) and are
        /// set after the side split below. clockHz, flashBytes, ramBytes and mpn are copied into
        /// DefaultParameters.
        /// </summary>
        private static ComponentDefinition Stm32F4Definition(string id, string name, string description, string mpn,
            string ports, int clockHz, int flashBytes, int ramBytes, string prefix, SymbolType symbol)
        {
            var leftPins = new List<PinDefinition>();
            var rightPins = new List<PinDefinition>();
            // The three fixed pins always head the left side, so they take the top rows there.
            leftPins.Add(new PinDefinition("VDD", "VDD (3.3V)", ElectricalType.PowerIn, 0, 0));
            leftPins.Add(new PinDefinition("GND", "GND", ElectricalType.PowerIn, 0, 0));
            leftPins.Add(new PinDefinition("NRST", "NRST", ElectricalType.Input, 0, 0));
            var gpioList = new List<PinDefinition>();
            // Each character of ports is one port letter; its order sets the order of the GPIO
            // pins and so which side each pin lands on.
            foreach (var port in ports)
            {
                for (var n = 0; n < 16; n++)
                {
                    // with three ports only PC13..PC15 are bonded out.
                    if (port == 'C' && ports.Length == 3 && n < 13) continue;
                    var pinId = $"P{port}{n}";
                    // A pin counts as having a function only if Stm32F4Functions has an entry for
                    // it and that entry is non-empty. An empty entry is treated like a missing
                    // one.
                    var hasFunction = Stm32F4Functions.TryGetValue(pinId, out var function) && function.Length > 0;
                    // For a function string F on PA9, the pin id becomes "PA9_F" and the shown
                    // name "PA9/F"; without a function both stay "PA9".
                    var pin = hasFunction ? $"{pinId}_{function}" : pinId;
                    var display = hasFunction ? $"{pinId}/{function}" : pinId;
                    var p = new PinDefinition(pin, display, ElectricalType.Bidirectional, 0, 0);
                    gpioList.Add(p);
                }
            }
            // Splits all pins (GPIO plus the three fixed ones) so that the left side gets the
            // larger half. For example, ports "ABC" give 16 + 16 + 3 = 35 GPIO pins, so leftTotal
            // = (35 + 4) / 2 - 3 = 16. The left side then holds 3 + 16 = 19 pins and the right
            // side the remaining 19. With no GPIO pins leftTotal is -1, and the loop sends nothing
            // more to the left.
            var leftTotal = (gpioList.Count + 3 + 1) / 2 - 3;
            // The first leftTotal GPIO pins in port order go left, and the rest go right.
            for (var i = 0; i < gpioList.Count; i++)
            {
                (i < leftTotal ? leftPins : rightPins).Add(gpioList[i]);
            }
            // pin rows laid out relative to the canvas center.
            const int spacing = 15;
            // The pins are rebuilt with their final coordinates, since the ones created above all
            // sit at (0, 0).
            var pins = new List<PinDefinition>();
            var maxRows = Math.Max(leftPins.Count, rightPins.Count);
            // Centers the taller column on y = 0. With 19 rows, leftY = -(18 * 15) / 2 = -135, so
            // rows run from -135 to 135. With an even row count the odd product is truncated
            // toward zero, e.g. 20 rows give -285 / 2 = -142. Both sides start at this same y, so
            // a shorter right side ends higher than the left.
            var leftY = -(maxRows - 1) * spacing / 2;
            for (var i = 0; i < leftPins.Count; i++)
                pins.Add(new PinDefinition(leftPins[i].PinId, leftPins[i].Name, leftPins[i].ElectricalType, -55, leftY + spacing * i));
            for (var i = 0; i < rightPins.Count; i++)
                pins.Add(new PinDefinition(rightPins[i].PinId, rightPins[i].Name, rightPins[i].ElectricalType, 55, leftY + spacing * i));
            // Height adds 40 to the row span, e.g. 19 rows give 19 * 15 + 40 = 325. Pins at x plus
            // or minus 55 sit on the edges of the 110-wide body.
            return new ComponentDefinition
            {
                Id = id,
                Name = name,
                Category = "Microcontrollers",
                SubCategory = "ARM Cortex-M4F",
                Description = description,
                DefaultValue = mpn,
                Prefix = prefix,
                Symbol = symbol,
                Width = 110,
                Height = maxRows * spacing + 40,
                Pins = pins,
                DefaultParameters = new Dictionary<string, object>
                {
                    ["clockHz"] = clockHz, ["flashBytes"] = flashBytes, ["ramBytes"] = ramBytes, ["mpn"] = mpn
                }
            };
        }
    }
}
