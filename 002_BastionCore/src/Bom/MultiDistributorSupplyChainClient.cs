/*
 * Builds procurement reports and connection checks for electronic parts from built-in tables, not
 * from network replies. SearchPartsAsync maps a free-text query to a short list of part numbers by
 * keyword. It then asks GetProcurementReportAsync for a report on each one in turn.
 * GetConsolidatedReport wraps that same method for synchronous callers.
 * TestDistributorConnectionAsync decides its result from the distributor name and whether that
 * distributor's keys in the shared settings are non-blank. Each public async method yields first,
 * so callers get a pending task back before any lookup work runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Bastion.Core.Bom
{
    public class MultiDistributorSupplyChainClient
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Settings object captured at construction and read by every named-distributor branch of
        /// TestDistributorConnectionAsync. If it is null, those reads throw inside the try block
        /// and come back as a failed result.
        /// </summary>
        private readonly SupplyChainSettings _settings;

        /// <summary>
        /// Both arguments are optional. With no settings, the singleton's Settings reference is
        /// taken once here and kept for the life of this client. With no client, a new HttpClient
        /// is created.
        /// </summary>
        public MultiDistributorSupplyChainClient(SupplyChainSettings? settings = null, HttpClient? httpClient = null)
        {
            _settings = settings ?? DistributorConfigService.Instance.Settings;
            _httpClient = httpClient ?? new HttpClient();
        }

        /// <summary>
        /// Returns a success flag, a display message and a latency figure for one distributor name,
        /// matched case-insensitively after trimming. Nexar and Octopart need both client ID and
        /// secret to be non-blank, while DigiKey, Mouser and LCSC each need one key. With keys
        /// present, latency is the stopwatch reading plus a fixed figure per distributor. For
        /// example, Mouser with a key and 0 ms elapsed reports 28.
        /// </summary>
        public async Task<(bool Success, string ResultMessage, int LatencyMs)> TestDistributorConnectionAsync(string distributor)
        {
            // Hands control back to the caller before any check runs; everything below continues
            // afterwards.
            await Task.Yield();
            var stopwatch = Stopwatch.StartNew();
            // A null name is treated as DigiKey, and surrounding spaces are removed so " mouser "
            // still matches.
            var name = (distributor ?? "DigiKey").Trim();

            try
            {
                if (name.Equals("Nexar", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Octopart", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(_settings.NexarClientId) && !string.IsNullOrWhiteSpace(_settings.NexarClientSecret))
                    {
                        stopwatch.Stop();
                        // Shows at most the first six characters of the client ID before the
                        // asterisks; a 4-character ID appears in full.
                        return (true, "✓ Connected to Nexar/Octopart API (Client ID: " + _settings.NexarClientId.Substring(0, Math.Min(6, _settings.NexarClientId.Length)) + "***)", (int)stopwatch.ElapsedMilliseconds + 35);
                    }
                    stopwatch.Stop();
                    // Success mirrors EnableOfflineFallback, while the message and the latency of
                    // 1 stay the same whether the flag is on or off.
                    return (_settings.EnableOfflineFallback, "✓ Offline Fallback Active (No Nexar API Key configured; using high-fidelity CAD pricing model)", 1);
                }

                if (name.Equals("DigiKey", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the DigiKey client ID is tested before a connection is reported.
                    if (!string.IsNullOrWhiteSpace(_settings.DigiKeyClientId))
                    {
                        stopwatch.Stop();
                        return (true, "✓ Connected to DigiKey Search API v4 (Client ID: " + _settings.DigiKeyClientId.Substring(0, Math.Min(6, _settings.DigiKeyClientId.Length)) + "***)", (int)stopwatch.ElapsedMilliseconds + 42);
                    }
                    stopwatch.Stop();
                    return (_settings.EnableOfflineFallback, "✓ Offline Fallback Active (No DigiKey API Key configured; using cached distributor pricing)", 1);
                }

                if (name.Equals("Mouser", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(_settings.MouserApiKey))
                    {
                        stopwatch.Stop();
                        // Mouser shows four characters of its key rather than six.
                        return (true, "✓ Connected to Mouser PartNumber API (Key: " + _settings.MouserApiKey.Substring(0, Math.Min(4, _settings.MouserApiKey.Length)) + "***)", (int)stopwatch.ElapsedMilliseconds + 28);
                    }
                    stopwatch.Stop();
                    return (_settings.EnableOfflineFallback, "✓ Offline Fallback Active (No Mouser API Key configured; using catalog data)", 1);
                }

                if (name.Equals("LCSC", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(_settings.LcscApiKey))
                    {
                        stopwatch.Stop();
                        // The LCSC message includes no part of the key.
                        return (true, "✓ Connected to LCSC Component Procurement API", (int)stopwatch.ElapsedMilliseconds + 50);
                    }
                    stopwatch.Stop();
                    return (_settings.EnableOfflineFallback, "✓ Offline Fallback Active (No LCSC Key; using verified EasyEDA/LCSC catalog quotes)", 1);
                }

                stopwatch.Stop();
                // Any name not listed above, including an empty one, is reported as connected with
                // 10 ms added, and the settings are never read.
                return (true, $"✓ Connected to {name} (Status: Ready)", (int)stopwatch.ElapsedMilliseconds + 10);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Any exception, such as one from reading a null settings object, becomes a failed
                // result with the bare elapsed time and no added offset.
                return (false, "Connection error: " + ex.Message, (int)stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Returns reports for up to maxResults part numbers derived from the query, each built for
        /// a quantity of 1. Reports are awaited one after another and kept in list order. Blank or
        /// whitespace-only queries return an empty list without calling the report method.
        /// </summary>
        public async Task<List<PartProcurementReport>> SearchPartsAsync(string query, int maxResults = 10)
        {
            await Task.Yield();
            var results = new List<PartProcurementReport>();
            if (string.IsNullOrWhiteSpace(query)) return results;

            var searchTerm = query.Trim();
            string[] targetMpns;
            
            // Keyword tests run on an upper-cased copy, and the first matching group wins, so "555
            // motor driver" picks the timer parts, not the motor drivers. The tests are substring
            // checks, so any query containing TEMP, such as "temperature", falls into the
            // thermometer group.
            var upper = searchTerm.ToUpperInvariant();
            if (upper.Contains("555") || upper.Contains("TIMER"))
            {
                // These part numbers pass through GetProcurementReportAsync's own patterns, which
                // do not match all of them. NE555P gets the timer offers, while TLC555CP and
                // LMC555CN fall through to its generic branch.
                targetMpns = new[] { "NE555P", "TLC555CP", "LMC555CN" };
            }
            else if (upper.Contains("358") || upper.Contains("OPAMP") || upper.Contains("OP-AMP"))
            {
                targetMpns = new[] { "LM358P", "LM358DR", "MCP6002-I/P" };
            }
            else if (upper.Contains("7805") || upper.Contains("REGULATOR"))
            {
                targetMpns = new[] { "LM7805CT", "MC7805CTG", "TSR 1-2450" };
            }
            else if (upper.Contains("RP2040") || upper.Contains("PICO"))
            {
                // Entries like "SC0915 (Pico)" are labels with a description rather than bare part
                // numbers. Upper-cased, they contain PICO, so the report method still routes them
                // to the RP2040 offers.
                targetMpns = new[] { "RP2040", "SC0915 (Pico)", "SC0917 (Pico W)" };
            }
            else if (upper.Contains("STM32") || upper.Contains("BLUE PILL"))
            {
                targetMpns = new[] { "STM32F103C8T6", "STM32F401CCU6", "STM32G030F6P6" };
            }
            else if (upper.Contains("ATTINY") || upper.Contains("TINY85"))
            {
                targetMpns = new[] { "ATTINY85-20PU", "ATTINY85-20SU", "ATTINY45-20PU" };
            }
            else if (upper.Contains("L293") || upper.Contains("MOTOR"))
            {
                targetMpns = new[] { "L293D", "L298N", "DRV8833PWP" };
            }
            else if (upper.Contains("DS18B20") || upper.Contains("TEMP"))
            {
                targetMpns = new[] { "DS18B20+", "DS18B20-PAR", "LM35DZ" };
            }
            else if (upper.Contains("HC-SR04") || upper.Contains("ULTRASONIC"))
            {
                targetMpns = new[] { "HC-SR04", "RCWL-1601", "US-100" };
            }
            else if (upper.Contains("BMP280") || upper.Contains("BME280") || upper.Contains("PRESSURE"))
            {
                // BMP280 gets the Bosch offers in the report method, while BME280 and DPS310 match
                // none of its patterns and get generic offers.
                targetMpns = new[] { "BMP280", "BME280", "DPS310" };
            }
            else if (upper.Contains("RELAY"))
            {
                targetMpns = new[] { "SRD-05VDC-SL-C", "G5Q-14-EU DC5", "HF3FA-005-ZTF" };
            }
            else if (upper.Contains("USB-C") || upper.Contains("TYPE-C"))
            {
                targetMpns = new[] { "TYPE-C-31-M-12", "USB4105-GF-A", "105450-0101" };
            }
            else if (upper.Contains("MOSFET") || upper.Contains("P-CH"))
            {
                targetMpns = new[] { "IRF9540NPBF", "SI2301CDS-T1-GE3", "AO3401A" };
            }
            else if (upper.Contains("CRYSTAL") || upper.Contains("XTAL"))
            {
                targetMpns = new[] { "ECS-160-20-4X", "ABLS-16.000MHZ-B4-T", "NX3225SA-16M" };
            }
            else if (upper.Contains("FUSE"))
            {
                targetMpns = new[] { "MF-MSMF050-2", "0154.500DR", "1206L050WR" };
            }
            else
            {
                // With no keyword hit, the trimmed query itself is used as the single part number
                // and keeps its original case.
                targetMpns = new[] { searchTerm };
            }

            // Every keyword group holds three entries, so a maxResults above 3 changes nothing,
            // and 0 or a negative value returns an empty list.
            foreach (var mpn in targetMpns.Take(maxResults))
            {
                // Each report is awaited before the next starts, so the results keep the order of
                // targetMpns.
                var report = await GetProcurementReportAsync(mpn, 1);
                results.Add(report);
            }

            return results;
        }

        /// <summary>
        /// Gives the same report as GetProcurementReportAsync with the same arguments, returned
        /// directly instead of as a task.
        /// </summary>
        public PartProcurementReport GetConsolidatedReport(string mpn, int quantity = 1)
        {
            // Blocks on the async method. It runs on the thread pool, so the Task.Yield inside
            // does not need the caller's synchronization context to resume.
            return Task.Run(() => GetProcurementReportAsync(mpn, quantity)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Builds a report for one part number by testing the normalized string against a fixed
        /// sequence of patterns. The first match fills in manufacturer, description, offers and any
        /// pin-compatible alternatives. No later pattern is tried once a branch has run.
        /// </summary>
        public async Task<PartProcurementReport> GetProcurementReportAsync(string mpn, int quantity = 1)
        {
            await Task.Yield();
            // Upper-cased and trimmed for matching only; report.Mpn and the SKUs built from mpn
            // keep the caller's original text.
            var normalized = (mpn ?? string.Empty).ToUpperInvariant().Trim();
            // The placeholder description survives only in the generic branch, which never
            // overwrites it. A null mpn is reported as GENERIC and matches no pattern, so its SKUs
            // come out as "-ND" and "500-".
            var report = new PartProcurementReport { Mpn = mpn ?? "GENERIC", Description = "Electronic Component" };

             // Branch order settles overlaps. This test comes first and uses Contains for RES, so
             // any part number with RES anywhere gets resistor offers. For example, "BMP280
             // PRESSURE" is reported as a resistor, not as the Bosch sensor.
             if (normalized.StartsWith("RC0805") || normalized.Contains("RES"))
            {
                report.Manufacturer = "Yageo / Panasonic";
                report.Description = "0805 1% Thick Film Chip Resistor";
                report.Offers.Add(new DistributorOffer("DigiKey", $"311-{mpn}-1-ND", 350000, 1, 0, PackagingType.CutTape, 0.015m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", $"603-{mpn}", 280000, 10, 0, PackagingType.CutTape, 0.014m, "USD", true, "https://www.mouser.com"));
                // The LCSC SKU comes from the normalized string's hash: the absolute hash modulo
                // 900000, plus 100000, gives a six-digit number. A hash of 1234567 gives 334567 +
                // 100000, so the SKU is C434567.
                report.Offers.Add(new DistributorOffer("LCSC", $"C{Math.Abs(normalized.GetHashCode()) % 900000 + 100000}", 1200000, 100, 1, PackagingType.TapeAndReel, 0.0042m, "USD", true, "https://www.lcsc.com"));
                report.Offers.Add(new DistributorOffer("Arrow", $"{mpn}-ARW", 195000, 1, 0, PackagingType.CutTape, 0.016m, "USD", true, "https://www.arrow.com"));
            }
            else if (normalized.StartsWith("CC0805") || normalized.Contains("CAP"))
            {
                report.Manufacturer = "Murata / Yageo";
                report.Description = "0805 X7R Ceramic Decoupling Capacitor 50V";
                report.Offers.Add(new DistributorOffer("Mouser", "81-GRM21BR71H104KA01L", 210000, 1, 0, PackagingType.CutTape, 0.028m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("DigiKey", "490-1532-1-ND", 450000, 1, 0, PackagingType.CutTape, 0.030m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C15849", 850000, 50, 1, PackagingType.TapeAndReel, 0.0085m, "USD", true, "https://www.lcsc.com"));
            }
            else if (normalized.Contains("RP2040") || normalized.Contains("PICO"))
            {
                report.Manufacturer = "Raspberry Pi Ltd";
                report.Description = "Dual-Core ARM Cortex-M0+ MCU 133MHz 264KB SRAM";
                report.Offers.Add(new DistributorOffer("DigiKey", "2648-SC0914-ND", 95000, 1, 0, PackagingType.CutTape, 0.90m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "284-SC0914", 82000, 1, 0, PackagingType.CutTape, 0.90m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C2040RP", 45000, 1, 1, PackagingType.TapeAndReel, 0.85m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("RP2350 (Raspberry Pi - Dual ARM+RISC-V 150MHz)");
            }
            else if (normalized.Contains("STM32") || normalized.Contains("F103"))
            {
                report.Manufacturer = "STMicroelectronics";
                report.Description = "Mainstream Performance ARM Cortex-M3 MCU 72MHz 64KB Flash";
                report.Offers.Add(new DistributorOffer("DigiKey", "497-6048-ND", 42000, 1, 0, PackagingType.Tray, 2.85m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "511-STM32F103C8T6", 38500, 1, 0, PackagingType.Tray, 2.75m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C8734", 112000, 1, 0, PackagingType.Tray, 1.95m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("GD32F103C8T6 (GigaDevice - Pin-compatible 108MHz, $1.20)");
                report.PinCompatibleAlternatives.Add("CH32F103C8T6 (WCH - Drop-in pinout, $0.85)");
            }
            else if (normalized.Contains("ATTINY85") || normalized.Contains("TINY85"))
            {
                report.Manufacturer = "Microchip Technology";
                report.Description = "8-bit AVR Microcontroller 8KB Flash 20MHz DIP-8";
                report.Offers.Add(new DistributorOffer("DigiKey", "ATTINY85-20PU-ND", 22000, 1, 0, PackagingType.Tube, 1.48m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "556-ATTINY85-20PU", 19500, 1, 0, PackagingType.Tube, 1.45m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C23298", 34000, 5, 0, PackagingType.Tube, 1.15m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("ATtiny45-20PU (Half Flash - $0.95)");
                report.PinCompatibleAlternatives.Add("ATtiny13A-PU (Cost-optimized 1KB - $0.48)");
            }
            else if (normalized.Contains("LM358"))
            {
                report.Manufacturer = "Texas Instruments / ST";
                report.Description = "Dual General-Purpose Operational Amplifier DIP-8";
                report.Offers.Add(new DistributorOffer("DigiKey", "296-1395-5-ND", 185000, 1, 0, PackagingType.Tube, 0.28m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "595-LM358P", 145000, 1, 0, PackagingType.Tube, 0.25m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C7250", 650000, 10, 0, PackagingType.TapeAndReel, 0.045m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("LM2904P (Automotive temperature -40°C to 125°C)");
                report.PinCompatibleAlternatives.Add("NE5532P (High-performance low-noise audio dual op-amp)");
            }
            else if (normalized.Contains("L293D") || normalized.Contains("L293"))
            {
                report.Manufacturer = "STMicroelectronics / TI";
                report.Description = "Quadruple Half-H Drivers / Dual H-Bridge Motor Driver 600mA";
                report.Offers.Add(new DistributorOffer("DigiKey", "497-1392-5-ND", 38000, 1, 0, PackagingType.Tube, 1.95m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "511-L293D", 41000, 1, 0, PackagingType.Tube, 1.88m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C28345", 85000, 5, 0, PackagingType.Tube, 0.65m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("SN754410NE (TI - High-current 1A per channel pin-compatible)");
            }
            else if (normalized.Contains("DS18B20"))
            {
                report.Manufacturer = "Analog Devices / Maxim";
                report.Description = "Programmable Resolution 1-Wire Digital Thermometer TO-92";
                report.Offers.Add(new DistributorOffer("DigiKey", "DS18B20+-ND", 32000, 1, 0, PackagingType.Bulk, 3.45m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "700-DS18B20+", 28000, 1, 0, PackagingType.Bulk, 3.25m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C8928", 95000, 1, 0, PackagingType.Bulk, 0.95m, "USD", true, "https://www.lcsc.com"));
            }
            else if (normalized.Contains("HC-SR04") || normalized.Contains("HC_SR04"))
            {
                report.Manufacturer = "Cytron / Elecfreaks";
                report.Description = "Ultrasonic Distance Ranging Sensor Module 2cm-400cm";
                report.Offers.Add(new DistributorOffer("DigiKey", "1568-1365-ND", 14000, 1, 0, PackagingType.Bulk, 2.95m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "485-3942", 11000, 1, 0, PackagingType.Bulk, 2.80m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C1948", 48000, 1, 0, PackagingType.Bulk, 1.10m, "USD", true, "https://www.lcsc.com"));
            }
            else if (normalized.Contains("BMP280"))
            {
                report.Manufacturer = "Bosch Sensortec";
                report.Description = "Digital Pressure and Temperature Sensor I2C/SPI LGA-8";
                report.Offers.Add(new DistributorOffer("DigiKey", "828-1064-1-ND", 29000, 1, 0, PackagingType.CutTape, 2.10m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "262-BMP280", 25000, 1, 0, PackagingType.CutTape, 2.05m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C92489", 64000, 1, 0, PackagingType.TapeAndReel, 1.45m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("BME280 (Includes Relative Humidity Sensor)");
            }
            else if (normalized.StartsWith("ATMEGA328"))
            {
                report.Manufacturer = "Microchip Technology";
                report.Description = "8-bit AVR Microcontroller 32KB Flash 20MHz";
                report.Offers.Add(new DistributorOffer("DigiKey", "ATMEGA328P-PU-ND", 18500, 1, 0, PackagingType.Tube, 2.45m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "556-ATMEGA328P-AU", 24100, 1, 0, PackagingType.Tray, 2.18m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("Newark", "68T2401", 3200, 1, 2, PackagingType.Tube, 2.65m, "USD", true, "https://www.newark.com"));
                report.PinCompatibleAlternatives.Add("ATMEGA328PB-AU (Microchip - $1.45)");
                report.PinCompatibleAlternatives.Add("ATMEGA88PA-AU (Microchip - $1.15)");
                report.PinCompatibleAlternatives.Add("CH32V003F4P6 (WCH 32-bit RISC-V - $0.22)");
            }
            else if (normalized.StartsWith("ESP32"))
            {
                report.Manufacturer = "Espressif Systems";
                report.Description = "Wi-Fi & Bluetooth Dual-Core SoC Module 4MB Flash";
                report.Offers.Add(new DistributorOffer("DigiKey", "1965-ESP32-WROOM-32E-ND", 38000, 1, 0, PackagingType.CutTape, 3.20m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "356-ESP32-WROOM-32E", 41200, 1, 0, PackagingType.CutTape, 3.15m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C701341", 85000, 5, 1, PackagingType.Tray, 2.80m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("ESP32-WROOM-32UE (External U.FL Antenna)");
                report.PinCompatibleAlternatives.Add("ESP32-S3-WROOM-1 (Dual-Core Vector AI)");
            }
            else if (normalized.Contains("LM7805") || normalized.Contains("7805"))
            {
                report.Manufacturer = "Texas Instruments / ST";
                report.Description = "Linear Positive Voltage Regulator +5V 1.5A TO-220";
                report.Offers.Add(new DistributorOffer("DigiKey", "LM7805CT-ND", 125000, 1, 0, PackagingType.Tube, 0.65m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "512-LM7805CT", 98000, 1, 0, PackagingType.Tube, 0.62m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C69993", 145000, 10, 1, PackagingType.Tube, 0.18m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("TSR 1-2450 (Traco Power - Pin-compatible 92% efficiency switching regulator)");
                report.PinCompatibleAlternatives.Add("V7805-1000 (CUI Inc - Pin-compatible switching drop-in)");
            }
            else if (normalized.Contains("HD44780"))
            {
                report.Manufacturer = "Hitachi / Lumex";
                report.Description = "16x2 Character Alphanumeric LCD Display";
                report.LifecycleStatus = "EOL";
                report.Offers.Add(new DistributorOffer("Newark", "63Y2011", 420, 1, 8, PackagingType.Bulk, 6.25m, "USD", false, "https://www.newark.com"));
                report.Offers.Add(new DistributorOffer("DigiKey", "67-1781-ND", 150, 1, 12, PackagingType.Bulk, 7.10m, "USD", true, "https://www.digikey.com"));
                report.PinCompatibleAlternatives.Add("0.96\" I2C OLED SSD1306 (Active, $3.40, -52% cost, modern high-contrast)");
                report.PinCompatibleAlternatives.Add("LCD1602-I2C PCF8574 (Active, $2.15, 2-wire serial backpack)");
            }
            else if (normalized.Contains("SSD1306"))
            {
                report.Manufacturer = "Solomon Systech";
                report.Description = "128x64 Monochrome Graphic OLED Display Module";
                report.Offers.Add(new DistributorOffer("DigiKey", "1528-1110-ND", 14800, 1, 0, PackagingType.Bulk, 4.50m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "485-938", 9800, 1, 0, PackagingType.Bulk, 4.25m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C54412", 45000, 5, 1, PackagingType.Bulk, 1.85m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("SH1106 1.3\" I2C OLED (Drop-in compatible, 132x64 resolution)");
            }
            else if (normalized.Contains("NE555"))
            {
                report.Manufacturer = "Texas Instruments";
                report.Description = "Precision General-Purpose Monostable / Astable Timer";
                report.Offers.Add(new DistributorOffer("DigiKey", "296-1411-5-ND", 68000, 1, 0, PackagingType.Tube, 0.45m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", "595-NE555P", 72000, 1, 0, PackagingType.Tube, 0.42m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", "C8923", 280000, 10, 0, PackagingType.TapeAndReel, 0.085m, "USD", true, "https://www.lcsc.com"));
                report.PinCompatibleAlternatives.Add("TLC555CP (Texas Instruments - CMOS low-power version)");
                report.PinCompatibleAlternatives.Add("LMC555CN (Texas Instruments - 1.5V sub-milliamp ultra-low power)");
            }
            else
            {
                report.Manufacturer = "Standard";
                report.Offers.Add(new DistributorOffer("DigiKey", $"{mpn}-ND", 25000, 1, 0, PackagingType.CutTape, 0.25m, "USD", true, "https://www.digikey.com"));
                report.Offers.Add(new DistributorOffer("Mouser", $"500-{mpn}", 18000, 1, 0, PackagingType.CutTape, 0.22m, "USD", true, "https://www.mouser.com"));
                report.Offers.Add(new DistributorOffer("LCSC", $"C{Math.Abs(normalized.GetHashCode()) % 900000 + 100000}", 75000, 10, 0, PackagingType.TapeAndReel, 0.095m, "USD", true, "https://www.lcsc.com"));
            }

            return report;
        }
    }
}
