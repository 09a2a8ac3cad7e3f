/*
 * Turns a SchematicDocument into one SVG text string in a single pass. ExportToSvg first sizes a
 * viewBox from component positions and wire segment endpoints. It then writes the background, an
 * optional dot grid, wires and junctions, components and a title block, in that order, so later
 * elements paint over earlier ones. Each component is placed by a translate-and-rotate group, and
 * RenderComponentSymbolSvg draws its symbol around the local origin. Document text is passed
 * through EscapeXml before it is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Bastion.Core.Models;

namespace Bastion.Core.Export
{
    /// <summary>
    /// Vector SVG exporter for Bastion circuits and schematics.
    /// Renders schematic symbols, grid dots, circuit wires, and junctions.
    /// </summary>
    public class SvgExporter
    {
        /// <summary>
        /// Padding is in SVG user units and is added to all four sides of the bounding box.
        /// NetVoltages is looked up by net Id and, where a net has an entry, overrides that net's
        /// other colouring.
        /// </summary>
        public record SvgExportOptions(
            bool IncludeGrid = true,
            bool DarkTheme = true,
            int Padding = 60,
            Dictionary<string, double>? NetVoltages = null
        );

        /// <summary>
        /// Exports a SchematicDocument into an SVG XML string.
        /// </summary>
        public string ExportToSvg(SchematicDocument document, SvgExportOptions? options = null)
        {
            // A null options argument means all defaults: grid on, dark theme, 60 units of padding
            // and no voltages.
            options ??= new SvgExportOptions();

            // 1. Calculate bounding box of the circuit elements
            double minX = 0, minY = 0, maxX = 800, maxY = 600;
            // With nothing to measure, the preset 0..800 by 0..600 box stays. Otherwise the
            // extremes are reset so that the first element measured sets them.
            if (document.Components.Count > 0 || document.Nets.Count > 0)
            {
                minX = double.MaxValue;
                minY = double.MaxValue;
                maxX = double.MinValue;
                maxY = double.MinValue;

                foreach (var comp in document.Components)
                {
                    // Each component reserves a fixed footprint around its position (50 left, 70
                    // right, 40 above, 60 below) to leave room for its symbol and labels.
                    minX = Math.Min(minX, comp.Position.X - 50);
                    minY = Math.Min(minY, comp.Position.Y - 40);
                    maxX = Math.Max(maxX, comp.Position.X + 70);
                    maxY = Math.Max(maxY, comp.Position.Y + 60);
                }

                foreach (var net in document.Nets)
                {
                    foreach (var segment in net.Segments)
                    {
                        // Both endpoints of each segment count, whichever order they are stored
                        // in.
                        minX = Math.Min(minX, Math.Min(segment.X1, segment.X2));
                        minY = Math.Min(minY, Math.Min(segment.Y1, segment.Y2));
                        maxX = Math.Max(maxX, Math.Max(segment.X1, segment.X2));
                        maxY = Math.Max(maxY, Math.Max(segment.Y1, segment.Y2));
                    }
                }
            }

            // Apply dynamic padding
            minX -= options.Padding;
            minY -= options.Padding;
            maxX += options.Padding;
            maxY += options.Padding;

            // Sets a minimum size of 400 by 300. Example: one component at (100,100) gives x
            // 50..170 and y 60..160; padding 60 makes these x -10..230 and y 0..220, so width 240
            // is raised to 400 and height 220 to 300.
            double width = Math.Max(400, maxX - minX);
            double height = Math.Max(300, maxY - minY);

            // 2. Build SVG structure
            var sb = new StringBuilder();
            // Used for every ToString below so that the decimal separator is a dot whatever the
            // machine locale.
            var ic = CultureInfo.InvariantCulture;

            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // The viewBox origin is the padded minimum corner, so negative coordinates stay
            // visible. The width and height attributes reuse the same numbers rounded to whole
            // units.
            sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{minX.ToString("F1", ic)} {minY.ToString("F1", ic)} {width.ToString("F1", ic)} {height.ToString("F1", ic)}\" width=\"{width.ToString("F0", ic)}\" height=\"{height.ToString("F0", ic)}\">");

            string bgTheme = options.DarkTheme ? "#121214" : "#ffffff";
            sb.AppendLine($"  <rect x=\"{minX.ToString("F1", ic)}\" y=\"{minY.ToString("F1", ic)}\" width=\"{width.ToString("F1", ic)}\" height=\"{height.ToString("F1", ic)}\" fill=\"{bgTheme}\" />");

            // Draw grid
            if (options.IncludeGrid)
            {
                string gridDot = options.DarkTheme ? "#27272a" : "#e4e4e7";
                sb.AppendLine("  <defs>");
                // Each pattern tile is 20 user units with a dot in its centre. userSpaceOnUse ties
                // the tile to schematic coordinates rather than to the rect's size.
                sb.AppendLine("    <pattern id=\"dotGrid\" width=\"20\" height=\"20\" patternUnits=\"userSpaceOnUse\">");
                sb.AppendLine($"      <circle cx=\"10\" cy=\"10\" r=\"1\" fill=\"{gridDot}\" />");
                sb.AppendLine("    </pattern>");
                sb.AppendLine("  </defs>");
                // Drawn on top of the solid background so the dots show over it.
                sb.AppendLine($"  <rect x=\"{minX.ToString("F1", ic)}\" y=\"{minY.ToString("F1", ic)}\" width=\"{width.ToString("F1", ic)}\" height=\"{height.ToString("F1", ic)}\" fill=\"url(#dotGrid)\" />");
            }

            // 3. Draw Wires & Junctions
            sb.AppendLine("  <!-- Nets & Wires -->");
            sb.AppendLine("  <g id=\"nets\" stroke-linecap=\"round\" stroke-linejoin=\"round\">");
            foreach (var net in document.Nets)
            {
                string wireStroke = options.DarkTheme ? "#38bdf8" : "#0284c7";
                double wireWidth = 2.2;

                // Colour priority is a supplied voltage first, then the power flag, then the net's
                // own colour, and otherwise the theme default.
                if (options.NetVoltages != null && options.NetVoltages.TryGetValue(net.Id, out double v))
                {
                    // A voltage within ±0.05 counts as zero and turns grey. Above that, the green
                    // steps at 1 and 3 and the line thickens to 2.5; below -0.05 it is red.
                    // Example: 2.0 gives the middle green at width 2.5.
                    if (Math.Abs(v) <= 0.05)
                    {
                        wireStroke = "#71717a";
                    }
                    else
                    {
                        if (v > 0.05)
                        {
                            wireStroke = v >= 3.0 ? "#22c55e" : v >= 1.0 ? "#10b981" : "#059669";
                            wireWidth = 2.5;
                        }
                        else
                        {
                            wireStroke = "#ef4444";
                        }
                    }
                }
                else if (net.IsPower)
                {
                    // A power net whose name contains GND, or whose nominal voltage is 0, is grey;
                    // any other power net is green.
                    wireStroke = (net.Name.Contains("GND") || net.NominalVoltage == 0.0) ? "#71717a" : "#22c55e";
                }
                else if (!string.IsNullOrEmpty(net.Color))
                {
                    // Escaped because the colour string goes straight into an attribute value.
                    wireStroke = EscapeXml(net.Color);
                }

                foreach (var seg in net.Segments)
                {
                    sb.AppendLine($"    <line x1=\"{seg.X1.ToString("F1", ic)}\" y1=\"{seg.Y1.ToString("F1", ic)}\" x2=\"{seg.X2.ToString("F1", ic)}\" y2=\"{seg.Y2.ToString("F1", ic)}\" stroke=\"{wireStroke}\" stroke-width=\"{wireWidth.ToString("F1", ic)}\" />");
                }

                foreach (var junc in net.Junctions)
                {
                    // Junction dots take the net's stroke colour so they match its wires.
                    sb.AppendLine($"    <circle cx=\"{junc.X.ToString("F1", ic)}\" cy=\"{junc.Y.ToString("F1", ic)}\" r=\"3.5\" fill=\"{wireStroke}\" />");
                }
            }
            sb.AppendLine("  </g>");

            // 4. Draw Components
            sb.AppendLine("  <!-- Components -->");
            sb.AppendLine("  <g id=\"components\" font-family=\"system-ui, -apple-system, sans-serif\">");
            foreach (var comp in document.Components)
            {
                double cx = comp.Position.X;
                double cy = comp.Position.Y;
                double rot = comp.Rotation;

                // Symbol coordinates are local to the component: translate moves the origin to its
                // position, then rotate turns it by Rotation degrees around that point.
                sb.AppendLine($"    <g transform=\"translate({cx.ToString("F1", ic)}, {cy.ToString("F1", ic)}) rotate({rot.ToString("F1", ic)})\">");
                RenderComponentSymbolSvg(sb, comp, options.DarkTheme, ic);
                sb.AppendLine("    </g>");
            }
            sb.AppendLine("  </g>");

            // 5. Add title block metadata at bottom right
            double titleX = maxX - 180;
            double titleY = maxY - 40;
            string titleColor = options.DarkTheme ? "#f4f4f5" : "#09090b";
            string subColor = options.DarkTheme ? "#71717a" : "#a1a1aa";

            sb.AppendLine("  <!-- Title Block -->");
            sb.AppendLine($"  <g transform=\"translate({titleX.ToString("F1", ic)}, {titleY.ToString("F1", ic)})\" font-family=\"system-ui, sans-serif\">");
            sb.AppendLine($"    <text x=\"0\" y=\"0\" fill=\"{titleColor}\" font-size=\"12\" font-weight=\"bold\">{EscapeXml(document.Metadata.Name)}</text>");
            sb.AppendLine($"    <text x=\"0\" y=\"14\" fill=\"{subColor}\" font-size=\"9\">Bastion Circuit Designer • Rev {EscapeXml(document.Metadata.Version)}</text>");
            sb.AppendLine("  </g>");

            sb.AppendLine("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one component's symbol into sb, centred on the local origin, which the caller has
        /// already translated and rotated.
        /// </summary>
        private static void RenderComponentSymbolSvg(StringBuilder sb, ComponentInstance comp, bool darkTheme, CultureInfo ic)
        {
            string bodyFill = darkTheme ? "#1f1f23" : "#f4f4f5";
            string lineColor = darkTheme ? "#e4e4e7" : "#18181b";
            string textColor = darkTheme ? "#f4f4f5" : "#09090b";
            string textBlue = darkTheme ? "#38bdf8" : "#0284c7";

            // Matching is a case-insensitive substring test on the name, checked in the order
            // below, so the first matching kind wins. Any name containing "led" gets the diode
            // symbol.
            string name = (comp.Name ?? "").ToLowerInvariant();

            if (name.Contains("resistor"))
            {
                sb.AppendLine($"      <rect x=\"-25\" y=\"-8\" width=\"50\" height=\"16\" fill=\"{bodyFill}\" stroke=\"{lineColor}\" stroke-width=\"1.8\" rx=\"2\" />");
                sb.AppendLine($"      <line x1=\"-35\" y1=\"0\" x2=\"-25\" y2=\"0\" stroke=\"{lineColor}\" stroke-width=\"1.8\" />");
                sb.AppendLine($"      <line x1=\"25\" y1=\"0\" x2=\"35\" y2=\"0\" stroke=\"{lineColor}\" stroke-width=\"1.8\" />");
            }
            else if (name.Contains("capacitor"))
            {
                sb.AppendLine($"      <line x1=\"-30\" y1=\"0\" x2=\"-6\" y2=\"0\" stroke=\"{lineColor}\" stroke-width=\"1.8\" />");
                sb.AppendLine($"      <line x1=\"-6\" y1=\"-15\" x2=\"-6\" y2=\"15\" stroke=\"{lineColor}\" stroke-width=\"2.4\" />");
                sb.AppendLine($"      <line x1=\"6\" y1=\"-15\" x2=\"6\" y2=\"15\" stroke=\"{lineColor}\" stroke-width=\"2.4\" />");
                sb.AppendLine($"      <line x1=\"6\" y1=\"0\" x2=\"30\" y2=\"0\" stroke=\"{lineColor}\" stroke-width=\"1.8\" />");
            }
            else if (name.Contains("diode") || name.Contains("led"))
            {
                sb.AppendLine($"      <line x1=\"-30\" y1=\"0\" x2=\"-10\" y2=\"0\" stroke=\"{lineColor}\" stroke-width=\"1.8\" />");
                sb.AppendLine($"      <polygon points=\"-10,-12 10,0 -10,12\" fill=\"{bodyFill}\" stroke=\"{lineColor}\" stroke-width=\"1.8\" />");
                sb.AppendLine($"      <line x1=\"10\" y1=\"-12\" x2=\"10\" y2=\"12\" stroke=\"{lineColor}\" stroke-width=\"2.0\" />");
                sb.AppendLine($"      <line x1=\"10\" y1=\"0\" x2=\"30\" y2=\"0\" stroke=\"{lineColor}\" stroke-width=\"1.8\" />");
            }
            else
            {
                // Pins are laid out two per row, with at least one row. For example, 8 pins give 4
                // rows and a body of 4*20+20 = 100, while 0 to 2 pins give 1 row and the 40
                // minimum.
                int pinRows = (Math.Max(2, comp.Pins.Count) + 1) / 2;
                double bodyH = Math.Max(40, pinRows * 20 + 20);
                double bodyW = 60;

                sb.AppendLine($"      <rect x=\"{-bodyW / 2}\" y=\"{-bodyH / 2}\" width=\"{bodyW}\" height=\"{bodyH}\" fill=\"{bodyFill}\" stroke=\"{lineColor}\" stroke-width=\"1.8\" rx=\"4\" />");
                // Draws a small circle centred on the top edge of the body.
                sb.AppendLine($"      <circle cx=\"0\" cy=\"{-bodyH / 2}\" r=\"4\" fill=\"{bodyFill}\" stroke=\"{lineColor}\" stroke-width=\"1.5\" />");

                foreach (var pin in comp.Pins)
                {
                    double px = pin.RelativePosition.X;
                    double py = pin.RelativePosition.Y;
                    // Pin dots sit at each pin's RelativePosition in the same rotated frame,
                    // independent of the computed body size.
                    sb.AppendLine($"      <circle cx=\"{px.ToString("F1", ic)}\" cy=\"{py.ToString("F1", ic)}\" r=\"2.5\" fill=\"{textBlue}\" />");
                }
            }

            // Designator & value text
            sb.AppendLine($"      <text x=\"0\" y=\"-18\" text-anchor=\"middle\" fill=\"{textBlue}\" font-size=\"11\" font-weight=\"bold\">{EscapeXml(comp.Id)}</text>");
            // The value label is skipped for a null or empty Value, while the Id label above it is
            // always written.
            if (!string.IsNullOrEmpty(comp.Value))
            {
                sb.AppendLine($"      <text x=\"0\" y=\"24\" text-anchor=\"middle\" fill=\"{textColor}\" font-size=\"10\">{EscapeXml(comp.Value)}</text>");
            }
        }

        private static string EscapeXml(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // The ampersand is replaced first so that the entities produced by the later
            // replacements are not escaped again. Example: a<b&c becomes a&lt;b&amp;c.
            return text.Replace("&", "&amp;")
                       .Replace("<", "&lt;")
                       .Replace(">", "&gt;")
                       .Replace("\"", "&quot;");
        }
    }
}
