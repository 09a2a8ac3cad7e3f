/*
 * Builds an OpenSCAD script for a two-part printable enclosure, a base and a lid, sized from where
 * the schematic's components sit. CalculatePcbDimensions turns component positions into board
 * width, length, thickness and component height. GenerateOpenScadScript calls it and writes those
 * values as top-level script variables. It then appends fixed literal parameters, derived
 * enclosure sizes, a render-mode switch and the module definitions that build the geometry. Only
 * the exporter's properties and the document affect the numbers, so changing a property before a
 * call changes the emitted script.
 */
using System;
using System.Linq;
using System.Text;
using Bastion.Core.Models;

namespace Bastion.Core.Export
{
    /// <summary>
    /// Renders a compact, multi-vendor compatible OpenSCAD program designed
    /// to generate a custom, snap-fit printable 3D case with mounting posts and lid.
    /// </summary>
    public class OpenScadExporter
    {
        /// <summary>
        /// Gets or sets the margin spacing applied around components on the board.
        /// </summary>
        public double DefaultPcbMarginMm { get; set; } = 8.0;

        /// <summary>
        /// Gets or sets the minimum PCB width in mm.
        /// </summary>
        public double MinPcbWidthMm { get; set; } = 40.0;

        /// <summary>
        /// Gets or sets the minimum PCB length in mm.
        /// </summary>
        public double MinPcbLengthMm { get; set; } = 30.0;

        /// <summary>
        /// Gets or sets the default component height in mm.
        /// </summary>
        public double DefaultComponentHeightMm { get; set; } = 12.0;

        /// <summary>
        /// Gets or sets the default enclosure wall thickness in mm.
        /// </summary>
        public double DefaultWallThicknessMm { get; set; } = 2.0;

        /// <summary>
        /// Gets board dimensions derived from the component positions in the schematic.
        /// </summary>
        public (double WidthMm, double LengthMm, double ThicknessMm, double ComponentHeightMm) CalculatePcbDimensions(SchematicDocument doc)
        {
            // An empty component list returns the minimum board size straight away, so the Min and
            // Max calls below only ever run on a non-empty list.
            if (doc.Components.Count == 0)
            {
                // Board thickness is a fixed 1.6 in both return paths, and component height always
                // comes from DefaultComponentHeightMm rather than from the components.
                return (MinPcbWidthMm, MinPcbLengthMm, 1.6, DefaultComponentHeightMm);
            }

            // Only component positions form the bounding box, not component sizes, so a single
            // component or a row of them gives a zero span on one or both axes.
            double minX = doc.Components.Min(c => c.Position.X);
            double maxX = doc.Components.Max(c => c.Position.X);
            double minY = doc.Components.Min(c => c.Position.Y);
            double maxY = doc.Components.Max(c => c.Position.Y);

            // The span is scaled by 0.2 before margins are added; for example, components spanning
            // X from 100 to 400 give bboxW = 300 * 0.2 = 60.
            double bboxW = (maxX - minX) * 0.2;
            double bboxL = (maxY - minY) * 0.2;

            // The margin is added on both sides and the result is clamped up to the minimum. A
            // span of 60 gives 60 + 16 = 76, while a span of 10 gives 26, which becomes 40. A zero
            // Y span gives 16, which becomes 30.
            double w = Math.Max(bboxW + (DefaultPcbMarginMm * 2), MinPcbWidthMm);
            double l = Math.Max(bboxL + (DefaultPcbMarginMm * 2), MinPcbLengthMm);

            return (w, l, 1.6, DefaultComponentHeightMm);
        }

        /// <summary>
        /// Produces a parametric OpenSCAD script modeling a ventilated, snap-fit
        /// case with rounded corners and screw mounting standoffs.
        /// </summary>
        public string GenerateOpenScadScript(SchematicDocument doc)
        {
            var dims = CalculatePcbDimensions(doc);
            // A null, empty or whitespace-only metadata name falls back to a default title for the
            // header comment.
            string projectName = string.IsNullOrWhiteSpace(doc.Metadata.Name) ? "Bastion Circuit" : doc.Metadata.Name;

            var sb = new StringBuilder();
            sb.AppendLine("// ===========================================================================");
            sb.AppendLine("// Bastion Circuit Designer - Procedural 3D Printable Snap-Fit Enclosure");
            sb.AppendLine($"// Circuit: {projectName}");
            // The UTC timestamp makes each call's output differ, so two scripts for the same
            // document are not byte-identical.
            sb.AppendLine($"// Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            sb.AppendLine("// Compatible with OpenSCAD, PrusaSlicer, BambuStudio, and Cura");
            sb.AppendLine("// ===========================================================================");
            sb.AppendLine();
            sb.AppendLine("$fn = 60; // Arc resolution for smooth curves");
            sb.AppendLine();
            sb.AppendLine("// --- PARAMETRIC DIMENSIONS (mm) ---");
            // InvariantCulture keeps a dot as the decimal separator, which OpenSCAD syntax
            // requires. Under a comma-decimal culture the line would read "76,0" and break the
            // script. F1 rounds each value to one decimal place.
            sb.AppendLine($"pcb_width = {dims.WidthMm.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)};");
            sb.AppendLine($"pcb_length = {dims.LengthMm.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)};");
            sb.AppendLine($"pcb_thickness = {dims.ThicknessMm.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)};");
            sb.AppendLine($"component_height = {dims.ComponentHeightMm.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)};");
            // Clearance, floor, corner, standoff, snap and port sizes are literals in the script
            // text, not exporter properties, so they can only be changed here or in the emitted
            // file.
            sb.AppendLine("pcb_clearance = 0.6; // Gap between PCB and inner wall");
            sb.AppendLine();
            sb.AppendLine($"wall_thickness = {DefaultWallThicknessMm.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)};");
            sb.AppendLine("floor_thickness = 2.0;");
            sb.AppendLine("corner_radius = 3.5;");
            sb.AppendLine();
            sb.AppendLine("// Standoff Boss Mounting Posts");
            sb.AppendLine("standoff_height = 4.0;");
            sb.AppendLine("standoff_outer_dia = 5.0;");
            sb.AppendLine("screw_pilot_dia = 2.2; // M2 / M2.5 self-tapping screw hole");
            sb.AppendLine("standoff_inset = 4.0;");
            sb.AppendLine();
            sb.AppendLine("// Snap-fit Mechanics");
            sb.AppendLine("snap_lip_height = 2.5;");
            sb.AppendLine("snap_lip_thickness = 1.2;");
            sb.AppendLine("snap_tolerance = 0.2; // FDM 3D printer tolerance");
            sb.AppendLine();
            sb.AppendLine("// Connector Port Cutouts (mm)");
            sb.AppendLine("port_width = 12.0;  // USB-C / cable cutout width");
            sb.AppendLine("port_height = 6.5;  // Cutout height");
            sb.AppendLine();
            sb.AppendLine("// View Mode: \"both\", \"base_only\", or \"lid_only\"");
            // The user switches between outputs by editing this variable in the emitted script;
            // any value other than the three names renders nothing.
            sb.AppendLine("render_mode = \"both\";");
            sb.AppendLine();
            sb.AppendLine("// Calculated Enclosure Dimensions");
            // Worked example with a 76 x 30 board, default 12 component height and 2.0 walls:
            // inner_w = 77.2, outer_w = 81.2, base_h = 2 + 4 + 1.6 + 6 = 13.6, and lid_h = 2 + 6 =
            // 8. The two halves split the component height evenly.
            sb.AppendLine("inner_w = pcb_width + (pcb_clearance * 2);");
            sb.AppendLine("inner_l = pcb_length + (pcb_clearance * 2);");
            sb.AppendLine("outer_w = inner_w + (wall_thickness * 2);");
            sb.AppendLine("outer_l = inner_l + (wall_thickness * 2);");
            sb.AppendLine("base_h = floor_thickness + standoff_height + pcb_thickness + (component_height * 0.5);");
            sb.AppendLine("lid_h  = floor_thickness + (component_height * 0.5);");
            sb.AppendLine();
            sb.AppendLine("// --- ASSEMBLY EXECUTION ---");
            // The assembly block comes before the module definitions, which OpenSCAD allows
            // because modules are resolved across the whole file.
            sb.AppendLine("if (render_mode == \"both\") {");
            sb.AppendLine("    // Layout side-by-side ready for slicer bed");
            sb.AppendLine("    enclosure_base();");
            // The lid is shifted by the base's full outer width plus 10, leaving a 10 mm gap
            // between the parts on the bed.
            sb.AppendLine("    translate([outer_w + 10, 0, 0]) enclosure_lid();");
            sb.AppendLine("} else if (render_mode == \"base_only\") {");
            sb.AppendLine("    enclosure_base();");
            sb.AppendLine("} else if (render_mode == \"lid_only\") {");
            sb.AppendLine("    enclosure_lid();");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("// --- MODULES ---");
            sb.AppendLine();
            // The cube is shrunk by 2r and the cylinder adds r back on every side, so the
            // Minkowski sum has footprint w x l with rounded vertical edges. Each operand is h/2
            // tall, giving total height h. The translate puts the corner back at the origin. This
            // assumes w and l exceed 2 * corner_radius.
            sb.AppendLine("module rounded_cube(w, l, h, r) {");
            sb.AppendLine("    translate([r, r, 0])");
            sb.AppendLine("    minkowski() {");
            sb.AppendLine("        cube([w - (2 * r), l - (2 * r), h / 2]);");
            sb.AppendLine("        cylinder(r = r, h = h / 2);");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("module enclosure_base() {");
            sb.AppendLine("    difference() {");
            sb.AppendLine("        // Outer main body");
            sb.AppendLine("        rounded_cube(outer_w, outer_l, base_h, corner_radius);");
            sb.AppendLine();
            sb.AppendLine("        // Inner hollow cavity");
            // The cavity rises to base_h + 1 above the floor, so it overshoots the top and opens
            // it without leaving coplanar faces.
            sb.AppendLine("        translate([wall_thickness, wall_thickness, floor_thickness])");
            sb.AppendLine("            cube([inner_w, inner_l, base_h + 1]);");
            sb.AppendLine();
            sb.AppendLine("        // Snap-fit locking groove around inner rim");
            // The groove widens the top snap_lip_height of the cavity by 0.4 on each side, and its
            // extra 0.1 of height clears the rim.
            sb.AppendLine("        translate([wall_thickness - 0.4, wall_thickness - 0.4, base_h - snap_lip_height])");
            sb.AppendLine("            cube([inner_w + 0.8, inner_l + 0.8, snap_lip_height + 0.1]);");
            sb.AppendLine();
            sb.AppendLine("        // Side connector cutout (e.g. USB / Power)");
            // The port is centred in X with its bottom at standoff top height. Starting at y = -1
            // with depth wall_thickness + 2 makes it cut fully through the y = 0 wall.
            sb.AppendLine("        translate([(outer_w - port_width) / 2, -1, floor_thickness + standoff_height])");
            sb.AppendLine("            cube([port_width, wall_thickness + 2, port_height]);");
            sb.AppendLine("    }");
            sb.AppendLine();
            sb.AppendLine("    // 4x Corner Standoff Boss Posts with screw pilot holes");
            // Standoffs are added after the difference, so the cavity cut cannot remove them.
            sb.AppendLine("    corner_standoffs();");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("module corner_standoffs() {");
            // Each post centre is inset from the outer edge by wall, clearance and inset, for
            // example 2 + 0.6 + 4 = 6.6. The far posts mirror this from outer_w and outer_l.
            sb.AppendLine("    cx = wall_thickness + pcb_clearance + standoff_inset;");
            sb.AppendLine("    cy = wall_thickness + pcb_clearance + standoff_inset;");
            sb.AppendLine("    fx = outer_w - cx;");
            sb.AppendLine("    fy = outer_l - cy;");
            sb.AppendLine();
            sb.AppendLine("    for (pos = [[cx, cy], [fx, cy], [cx, fy], [fx, fy]]) {");
            sb.AppendLine("        translate([pos[0], pos[1], floor_thickness]) {");
            sb.AppendLine("            difference() {");
            sb.AppendLine("                cylinder(d = standoff_outer_dia, h = standoff_height);");
            // The pilot hole starts 0.5 below the post and is 1 taller, so it passes cleanly
            // through both ends.
            sb.AppendLine("                translate([0, 0, -0.5])");
            sb.AppendLine("                    cylinder(d = screw_pilot_dia, h = standoff_height + 1);");
            sb.AppendLine("            }");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("module enclosure_lid() {");
            sb.AppendLine("    union() {");
            sb.AppendLine("        // Lid top plate");
            sb.AppendLine("        difference() {");
            sb.AppendLine("            rounded_cube(outer_w, outer_l, lid_h, corner_radius);");
            // The plate is hollowed above floor_thickness with the same inset as the lip ring's
            // inner opening, so the pocket and the ring's hole line up.
            sb.AppendLine("            translate([wall_thickness + snap_tolerance + snap_lip_thickness, wall_thickness + snap_tolerance + snap_lip_thickness, floor_thickness])");
            sb.AppendLine("                cube([inner_w - (2 * (snap_tolerance + snap_lip_thickness)), inner_l - (2 * (snap_tolerance + snap_lip_thickness)), lid_h]);");
            sb.AppendLine();
            sb.AppendLine("            // Heat dissipation ventilation slots");
            // Seven slots, for i from -3 to 3, are spaced 5 apart. Each is 1.8 wide and 16 long,
            // centred in Y. Because each slot starts at the centre line plus i * 5, the group runs
            // from 15 left of centre to 16.8 right of it. The -0.5 start and +1 height cut through
            // the whole plate.
            sb.AppendLine("            for (i = [-3:3]) {");
            sb.AppendLine("                translate([(outer_w / 2) + (i * 5), (outer_l - 16) / 2, -0.5])");
            sb.AppendLine("                    cube([1.8, 16, floor_thickness + 1]);");
            sb.AppendLine("            }");
            sb.AppendLine("        }");
            sb.AppendLine();
            sb.AppendLine("        // Snap-fit ridge lip inserting into base");
            // The ring sits on top of the lid at lid_h. It is inset snap_tolerance from the base's
            // inner wall on each side for print clearance. Its walls are snap_lip_thickness thick
            // because of the inner cube, which overshoots by 0.1 below and 1 above.
            sb.AppendLine("        translate([wall_thickness + snap_tolerance, wall_thickness + snap_tolerance, lid_h]) {");
            sb.AppendLine("            difference() {");
            sb.AppendLine("                cube([inner_w - (2 * snap_tolerance), inner_l - (2 * snap_tolerance), snap_lip_height]);");
            sb.AppendLine("                translate([snap_lip_thickness, snap_lip_thickness, -0.1])");
            sb.AppendLine("                    cube([inner_w - (2 * (snap_tolerance + snap_lip_thickness)), inner_l - (2 * (snap_tolerance + snap_lip_thickness)), snap_lip_height + 1]);");
            sb.AppendLine("            }");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            // The whole script is returned as one string; nothing is written to disk here.
            return sb.ToString();
        }
    }
}
