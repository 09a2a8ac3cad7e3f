/*
 * Turns a SchematicDocument into two KiCad text formats: a schematic S-expression and a netlist.
 * Export runs both generators and adds component and net counts. Both generators pick a library
 * symbol and a footprint for each part through MapToKiCadLibSymbol and MapToIpcFootprint. These
 * match on definition id, reference prefix or name in a fixed order, fall back to BomManager, and
 * finally produce a pin-header part sized by pin count. All quoted text passes through
 * EscapeSExpr, and every element gets a new random UUID, so repeated exports of the same document
 * differ.
 */
namespace Bastion.Core.Export
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Bastion.Core.Models;
    using Bastion.Core.Bom;

    /// <summary>
    /// Result of one export; Warnings starts empty and nothing shown here adds to it.
    /// </summary>
    public class KiCadExportResult
    {
        public int ComponentCount { get; set; }
        public int NetCount { get; set; }
        public List<string> Warnings { get; } = new();
        public string SchematicContent { get; set; } = string.Empty;
        public string NetlistContent { get; set; } = string.Empty;
    }

    public class KiCadExporter
    {
        /// <summary>
        /// Counts come straight from the document's collections; the two texts are generated
        /// separately, each with its own random UUIDs.
        /// </summary>
        public KiCadExportResult Export(SchematicDocument doc)
        {
            return new KiCadExportResult
            {
                ComponentCount = doc.Components.Count,
                NetCount = doc.Nets.Count,
                SchematicContent = GenerateKiCadSchematic(doc),
                NetlistContent = GenerateKiCadNetlist(doc)
            };
        }

        public string GenerateKiCadSchematic(SchematicDocument doc)
        {
            var sb = new StringBuilder();
            // Blank names become "Untitled Schematic" here but "Bastion Circuit" in the netlist.
            string safeName = string.IsNullOrWhiteSpace(doc.Metadata.Name) ? "Untitled Schematic" : doc.Metadata.Name;
            // The date comes from the document's Updated time and is formatted with the invariant
            // culture, so it is always year-month-day.
            string dateStr = doc.Metadata.Updated.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            sb.AppendLine("(kicad_sch (version 20231120) (generator \"Bastion Circuit Designer\")");
            sb.AppendLine();
            sb.AppendLine($"  (uuid \"{Guid.NewGuid()}\")");
            sb.AppendLine();
            sb.AppendLine("  (paper \"A4\")");
            sb.AppendLine();
            sb.AppendLine("  (title_block");
            sb.AppendLine($"    (title \"{EscapeSExpr(safeName)}\")");
            sb.AppendLine($"    (date \"{dateStr}\")");
            sb.AppendLine($"    (rev \"{EscapeSExpr(doc.Metadata.Version)}\")");
            sb.AppendLine($"    (company \"{EscapeSExpr(doc.Metadata.Author)}\")");
            sb.AppendLine("    (comment 1 \"Exported from Bastion Circuit Designer\")");
            sb.AppendLine("  )");
            sb.AppendLine();

            foreach (var comp in doc.Components)
            {
                string refDes = comp.Id;
                string refValue = comp.Value ?? string.Empty;
                string ipcFootprint = MapToIpcFootprint(comp);
                string kicadLibSymbol = MapToKiCadLibSymbol(comp);
                
                // Document coordinates are scaled by 0.2 to millimetres, so a component at (100,
                // 250) lands at 20.00, 50.00.
                double posXmm = comp.Position.X * 0.2;
                double posYmm = comp.Position.Y * 0.2;
                int rotationDegrees = comp.Rotation;

                // Coordinates are formatted with the invariant culture, so the decimal
                // separator is always a dot.
                sb.AppendLine(FormattableString.Invariant($"  (symbol (lib_id \"{kicadLibSymbol}\") (at {posXmm:F2} {posYmm:F2} {rotationDegrees}) (unit 1)"));
                sb.AppendLine("    (in_bom yes) (on_board yes) (dnp no)");
                sb.AppendLine($"    (uuid \"{Guid.NewGuid()}\")");
                // The reference text sits 2.54 mm above the symbol origin and the value 2.54 mm
                // below it; the footprint property is placed at the origin and hidden.
                sb.AppendLine(FormattableString.Invariant($"    (property \"Reference\" \"{EscapeSExpr(refDes)}\" (at {posXmm:F2} {posYmm - 2.54:F2} 0)"));
                sb.AppendLine("      (effects (font (size 1.27 1.27)))");
                sb.AppendLine("    )");
                sb.AppendLine(FormattableString.Invariant($"    (property \"Value\" \"{EscapeSExpr(refValue)}\" (at {posXmm:F2} {posYmm + 2.54:F2} 0)"));
                sb.AppendLine("      (effects (font (size 1.27 1.27)))");
                sb.AppendLine("    )");
                sb.AppendLine(FormattableString.Invariant($"    (property \"Footprint\" \"{EscapeSExpr(ipcFootprint)}\" (at {posXmm:F2} {posYmm:F2} 0)"));
                sb.AppendLine("      (effects (font (size 1.27 1.27)) hide)");
                sb.AppendLine("    )");

                // Adds one pin entry per component pin, each with its own UUID.
                foreach (var pin in comp.Pins)
                {
                    sb.AppendLine($"    (pin \"{EscapeSExpr(pin.PinId)}\" (uuid \"{Guid.NewGuid()}\"))");
                }

                sb.AppendLine("  )");
                sb.AppendLine();
            }

            foreach (var net in doc.Nets)
            {
                // Each segment becomes one wire, scaled the same way as component positions.
                foreach (var seg in net.Segments)
                {
                    double x1mm = seg.X1 * 0.2;
                    double y1mm = seg.Y1 * 0.2;
                    double x2mm = seg.X2 * 0.2;
                    double y2mm = seg.Y2 * 0.2;

                    sb.AppendLine(FormattableString.Invariant($"  (wire (pts (xy {x1mm:F2} {y1mm:F2}) (xy {x2mm:F2} {y2mm:F2}))"));
                    sb.AppendLine($"    (stroke (width 0) (type default))");
                    sb.AppendLine($"    (uuid \"{Guid.NewGuid()}\")");
                    sb.AppendLine("  )");
                }

                // GND nets and unnamed nets get no label; the comparison ignores case, so "gnd" is
                // skipped too.
                if (!string.IsNullOrWhiteSpace(net.Name) && !net.Name.Equals("GND", StringComparison.OrdinalIgnoreCase))
                {
                    // The label anchor is the first junction, or else the start of the first
                    // segment, or else the origin.
                    Point2D anchor = net.Junctions.FirstOrDefault() ?? (net.Segments.Count > 0 ? new Point2D(net.Segments[0].X1, net.Segments[0].Y1) : new Point2D(0, 0));
                    double xmm = anchor.X * 0.2;
                    double ymm = anchor.Y * 0.2;

                    sb.AppendLine(FormattableString.Invariant($"  (label \"{EscapeSExpr(net.Name)}\" (at {xmm:F2} {ymm:F2} 0)"));
                    sb.AppendLine($"    (effects (font (size 1.27 1.27)))");
                    sb.AppendLine($"    (uuid \"{Guid.NewGuid()}\")");
                    sb.AppendLine("  )");
                }
            }

            sb.AppendLine("  (sheet_instances");
            sb.AppendLine("    (path \"/\" (page \"1\"))");
            sb.AppendLine("  )");
            sb.AppendLine(")");

            return sb.ToString();
        }

        public string GenerateKiCadNetlist(SchematicDocument doc)
        {
            var sb = new StringBuilder();
            string safeName = string.IsNullOrWhiteSpace(doc.Metadata.Name) ? "Bastion Circuit" : doc.Metadata.Name;

            sb.AppendLine("(export (version \"E\")");
            sb.AppendLine("  (design");
            sb.AppendLine($"    (source \"{EscapeSExpr(safeName)}.kicad_sch\")");
            // The netlist date is the current UTC time at export, unlike the schematic, which uses
            // the document's date.
            sb.AppendLine($"    (date \"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}\")");
            sb.AppendLine("    (tool \"Bastion Circuit Designer\")");
            sb.AppendLine("    (sheet (number \"1\") (name \"/\") (tstamps \"/\")");
            sb.AppendLine("      (title_block");
            sb.AppendLine($"        (title \"{EscapeSExpr(safeName)}\")");
            sb.AppendLine($"        (company \"{EscapeSExpr(doc.Metadata.Author)}\")");
            sb.AppendLine("      )");
            sb.AppendLine("    )");
            sb.AppendLine("  )");
            sb.AppendLine("  (components");

            foreach (var comp in doc.Components)
            {
                string ipcFootprint = MapToIpcFootprint(comp);
                // A stored MPN wins; otherwise BomManager derives one.
                string mpn = comp.Mpn ?? BomManager.DetermineMpn(comp);

                string kicadLibSymbol = MapToKiCadLibSymbol(comp);
                // Symbol strings have the form library:part, so "Device:R" gives library Device
                // and part R.
                string[] libParts = kicadLibSymbol.Split(':');
                string libName = libParts.Length > 0 ? libParts[0] : "Device";
                string partName = libParts.Length > 1 ? libParts[1] : "Component";

                sb.AppendLine($"    (comp (ref \"{EscapeSExpr(comp.Id)}\")");
                sb.AppendLine($"      (value \"{EscapeSExpr(comp.Value ?? "")}\")");
                sb.AppendLine($"      (footprint \"{EscapeSExpr(ipcFootprint)}\")");
                sb.AppendLine("      (fields");
                sb.AppendLine($"        (field (name \"MPN\") \"{EscapeSExpr(mpn)}\")");
                sb.AppendLine($"        (field (name \"Name\") \"{EscapeSExpr(comp.Name ?? comp.Id)}\")");
                sb.AppendLine("      )");
                sb.AppendLine($"      (libsource (lib \"{libName}\") (part \"{partName}\") (description \"{EscapeSExpr(comp.Name ?? "")}\"))");
                sb.AppendLine("      (sheetpath (names \"/\") (tstamps \"/\"))");
                sb.AppendLine($"      (tstamp \"{Guid.NewGuid()}\")");
                sb.AppendLine("    )");
            }

            sb.AppendLine("  )");
            sb.AppendLine("  (nets");

            int code = 1;
            foreach (var net in doc.Nets)
            {
                // Unnamed nets are named from the net's code, padded to two digits, so the third
                // net becomes Net-(N03). The code is read before it is incremented, so the name
                // and code agree.
                string netName = string.IsNullOrWhiteSpace(net.Name) ? $"Net-(N{code:D2})" : net.Name;
                sb.AppendLine($"    (net (code \"{code++}\") (name \"{EscapeSExpr(netName)}\")");

                // Each node ties the net to a component reference and a pin id.
                foreach (var node in net.Nodes)
                {
                    sb.AppendLine($"      (node (ref \"{EscapeSExpr(node.ComponentId)}\") (pin \"{EscapeSExpr(node.PinId)}\"))");
                }

                sb.AppendLine("    )");
            }

            sb.AppendLine("  )");
            sb.AppendLine(")");

            return sb.ToString();
        }

        /// <summary>
        /// Checks run in order and the first match wins, so order matters. An Id starting with "c"
        /// maps to a capacitor before any later rule is tried, and the LED rule comes before the
        /// diode rule. As a result, "D1" named "Red LED" gets the LED footprint, while "D2" with
        /// another name gets SOD-123. Inputs are lowercased so matches ignore case, and null fields
        /// count as empty.
        /// </summary>
        public static string MapToIpcFootprint(ComponentInstance comp)
        {
            string defId = (comp.DefinitionId ?? "").ToLowerInvariant();
            string id = (comp.Id ?? "").ToLowerInvariant();
            string name = (comp.Name ?? "").ToLowerInvariant();

            if (defId.Contains("resistor") || id.StartsWith("r")) 
                return "Resistor_SMD:R_0805_2012Metric";

            if (defId.Contains("capacitor") || id.StartsWith("c"))
                return "Capacitor_SMD:C_0805_2012Metric";

            if (defId.Contains("led") || (id.StartsWith("d") && name.Contains("led")))
                return "LED_SMD:LED_0805_2012Metric";

            if (defId.Contains("diode") || id.StartsWith("d"))
                return "Diode_SMD:D_SOD-123";

            if (defId.Contains("transistor") || defId.Contains("bjt") || id.StartsWith("q"))
                return "Package_TO_SOT_SMD:SOT-23";

            if (defId.Contains("dc_source") || defId.Contains("voltage_source") || id.StartsWith("v"))
                return "Connector_PinHeader_2.54mm:PinHeader_1x02_P2.54mm_Vertical";

            if (defId.Contains("555") || defId.Contains("timer") || defId.Contains("opamp"))
                return "Package_SO:SOIC-8_3.9x4.9mm_P1.27mm";

            if (defId.Contains("esp32"))
                return "RF_Module:ESP32-WROOM-32";

            if (defId.Contains("mpu6050") || defId.Contains("imu"))
                return "Package_DFN_QFN:QFN-24-1EP_4x4mm_P0.5mm_EP2.6x2.6mm";

            if (defId.Contains("lcd") || defId.Contains("hd44780"))
                return "Connector_PinHeader_2.54mm:PinHeader_1x16_P2.54mm_Vertical";

            if (defId.Contains("oled") || defId.Contains("ssd1306"))
                return "Connector_PinHeader_2.54mm:PinHeader_1x04_P2.54mm_Vertical";

            // As a last resort before the generic header, BomManager's footprint text is searched
            // for a package name; an 0805 result maps to the resistor footprint.
            string fallback = BomManager.DetermineFootprint(comp);
            if (fallback.Contains("0805")) return "Resistor_SMD:R_0805_2012Metric";
            if (fallback.Contains("SOIC-8")) return "Package_SO:SOIC-8_3.9x4.9mm_P1.27mm";

            // Anything else gets a one-row header with a pad for each of its pins.
            return $"Connector_PinHeader_2.54mm:PinHeader_1x{comp.Pins.Count:D2}_P2.54mm_Vertical";
        }

        /// <summary>
        /// Uses the same first-match order as the footprint mapping, except that the LED symbol is
        /// chosen only from the definition id. A "d" reference without an LED definition therefore
        /// becomes a plain diode symbol, even if its name mentions an LED.
        /// </summary>
        private static string MapToKiCadLibSymbol(ComponentInstance comp)
        {
            string defId = (comp.DefinitionId ?? "").ToLowerInvariant();
            string id = (comp.Id ?? "").ToLowerInvariant();

            if (defId.Contains("resistor") || id.StartsWith("r")) return "Device:R";
            if (defId.Contains("capacitor") || id.StartsWith("c")) return "Device:C";
            if (defId.Contains("led")) return "Device:LED";
            if (defId.Contains("diode") || id.StartsWith("d")) return "Device:D";
            if (defId.Contains("transistor") || defId.Contains("bjt") || id.StartsWith("q")) return "Device:Q_NPN_BCE";
            if (defId.Contains("voltage_source") || defId.Contains("dc_source") || id.StartsWith("v")) return "Device:VDC";
            // Anything unmatched gets the generic connector symbol with as many pins as the part,
            // which matches its header footprint.
            return $"Connector_Generic:Conn_01x{comp.Pins.Count:D2}";
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote
        /// is not doubled again: a"b\c becomes a\"b\\c. Null and empty input both give an empty
        /// string.
        /// </summary>
        private static string EscapeSExpr(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
