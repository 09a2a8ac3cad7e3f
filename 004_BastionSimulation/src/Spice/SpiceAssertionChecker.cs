/*
 * Defines the violation categories and severities, the violation record and the report, and a
 * checker that turns a SPICE operating-point result into that report. Check stops early with a
 * single Critical entry when the solver failed. Otherwise it walks components for dissipated
 * wattage and branch current, then node voltages, then nets for pin count, and adds one violation
 * for each breach. The report's Passed is recomputed from its violations on every read, so Warning
 * findings never fail it. Threshold properties are read on each Check call and can be changed
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Spice
{
    /// <summary>
    /// Categorization of physical verification assertions.
    /// </summary>
    public enum PhysicsViolationType
    {
        ConvergenceFailure,
        WattageLimitBreach,
        ExcessiveCurrent,
        OverVoltage,
        UnderVoltage,
        FloatingNode,
        HighImpedanceIsolation,
        ProtocolClockFrequencyMismatch
    }

    /// <summary>
    /// Severity of a physics violation.
    /// </summary>
    public enum PhysicsViolationSeverity
    {
        Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// Represents a specific physics constraint violation with remediation guidance for AI self-correction.
    /// </summary>
    public class PhysicsViolation
    {
        public PhysicsViolationType Type { get; set; }
        /// <summary>
        /// Error is the default, so a violation built without an explicit severity fails the
        /// report.
        /// </summary>
        public PhysicsViolationSeverity Severity { get; set; } = PhysicsViolationSeverity.Error;
        public string? ComponentId { get; set; }
        public string? NetId { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// MeasuredValue, LimitValue and Unit stay at 0, 0 and empty for a convergence failure.
        /// </summary>
        public double MeasuredValue { get; set; }
        public double LimitValue { get; set; }
        public string Unit { get; set; } = string.Empty;
        public string SuggestedFix { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result of SPICE assertion verification.
    /// </summary>
    public class PhysicsVerificationReport
    {
        public List<PhysicsViolation> Violations { get; } = new List<PhysicsViolation>();
        /// <summary>
        /// All over an empty list is true, so a report with no violations passes.
        /// </summary>
        public bool Passed => Violations.All(v => v.Severity != PhysicsViolationSeverity.Critical && v.Severity != PhysicsViolationSeverity.Error);
        public string Summary { get; set; } = string.Empty;
        /// <summary>
        /// The timestamp is taken in UTC when the report object is constructed, not when checking
        /// finishes.
        /// </summary>
        public DateTime VerifiedAt { get; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Automatically analyzes SPICE simulation results to enforce physical constraints.
    /// </summary>
    public class SpiceAssertionChecker
    {
        // Constraint Parameters
        public double DefaultResistorWattageLimit { get; set; } = 0.25; // Standard 1/4 W resistor limit
        /// <summary>
        /// Voltage, current and wattage limits are compared with a strict greater-than, so a value
        /// exactly at a limit is accepted.
        /// </summary>
        public double MaximumSafeVoltageLimit { get; set; } = 100.0; // 100V max safe operating bound
        public double MaxCurrentLimit { get; set; } = 5.0; // 5 A max trace current bound

        /// <summary>
        /// Evaluates SPICE simulation metrics against physical topology constraints.
        /// </summary>
        /// <param name="doc">Schematic document.</param>
        /// <param name="spiceResult">SPICE operating point results.</param>
        /// <returns>Physics verification report containing violations.</returns>
        public PhysicsVerificationReport Check(SchematicDocument doc, SpiceSimulationResult spiceResult)
        {
            var report = new PhysicsVerificationReport();

            // A failed solve has no usable measurements, so every other check is skipped and the
            // report fails through its Critical entry.
            if (!spiceResult.Success)
            {
                report.Violations.Add(new PhysicsViolation
                {
                    Severity = PhysicsViolationSeverity.Critical,
                    Type = PhysicsViolationType.ConvergenceFailure,
                    Message = $"SPICE solver failed to converge: {string.Join("; ", spiceResult.Messages)}",
                    SuggestedFix = "Check for singular loops, zero-resistance shorted voltage sources, or floating subcircuits."
                });
                report.Summary = "Physical verification failed: SPICE simulation convergence failure.";
                return report;
            }

            // 1. Check dissipated wattage on resistors
            foreach (var comp in doc.Components)
            {
                var type = (comp.DefinitionId ?? "").ToLowerInvariant();
                // Only components whose ID is a key in ComponentWattage are power-checked.
                // Components that are absent are skipped silently.
                if (spiceResult.ComponentWattage.TryGetValue(comp.Id, out var wattage))
                {
                    // Check explicit wattage rating parameter if present
                    var ratedWattage = DefaultResistorWattageLimit;
                    // A ratedWattage parameter, such as the 0.25 written by the correction loop,
                    // or else the catalog's powerRating ("0.125W") replaces the default, as the
                    // live power-rating monitor reads them. A value that cannot be parsed keeps the default.
                    foreach (var key in new[] { "ratedWattage", "powerRating" })
                        if (MnaSolver.Param(comp, key, 0) is > 0 and var val) { ratedWattage = val; break; }

                    if (wattage > ratedWattage)
                    {
                        // The suggested rating is the ceiling of twice the dissipation. Example:
                        // 0.3 W gives ceiling(0.6) = 1 W.
                        report.Violations.Add(new PhysicsViolation
                        {
                            Severity = PhysicsViolationSeverity.Error,
                            Type = PhysicsViolationType.WattageLimitBreach,
                            ComponentId = comp.Id,
                            Message = $"Component {comp.Id} dissipates {wattage:F3} W, exceeding physical thermal limit of {ratedWattage:F3} W.",
                            MeasuredValue = wattage,
                            LimitValue = ratedWattage,
                            Unit = "W",
                            SuggestedFix = $"Increase resistance to reduce current, insert a series current-limiting resistor, or upgrade component to a higher wattage rating ({Math.Ceiling(wattage * 2.0)} W)."
                        });
                    }
                }

                // 2. Check branch current limits
                if (spiceResult.BranchCurrents.TryGetValue(comp.Id, out var current))
                {
                    // Current is compared with its sign, unlike node voltages below, and an excess
                    // is raised only as a Warning, which does not fail the report.
                    if (current > MaxCurrentLimit)
                    {
                        report.Violations.Add(new PhysicsViolation
                        {
                            Severity = PhysicsViolationSeverity.Warning,
                            Type = PhysicsViolationType.ExcessiveCurrent,
                            ComponentId = comp.Id,
                            Message = $"Component {comp.Id} conducts {current:F2} A, which may cause trace overheating.",
                            MeasuredValue = current,
                            LimitValue = MaxCurrentLimit,
                            Unit = "A",
                            SuggestedFix = "Consider widening PCB copper trace or adding current regulation."
                        });
                    }
                }
            }

            // 3. Check node voltage limits
            foreach (var node in spiceResult.OperatingPointVoltages)
            {
                // The key is whatever identifier the simulation uses for the node. The correction
                // loop later matches it against both a net's ID and its name.
                var netId = node.Key;
                // The absolute value is taken, so -150 V is reported as 150 V and counts as a
                // breach just like +150 V.
                var volt = Math.Abs(node.Value);
                if (volt > MaximumSafeVoltageLimit)
                {
                    report.Violations.Add(new PhysicsViolation
                    {
                        Severity = PhysicsViolationSeverity.Error,
                        Type = PhysicsViolationType.OverVoltage,
                        NetId = netId,
                        Message = $"Node '{netId}' voltage is {volt:F1} V, exceeding safe physical threshold of {MaximumSafeVoltageLimit:F1} V.",
                        MeasuredValue = volt,
                        LimitValue = MaximumSafeVoltageLimit,
                        Unit = "V",
                        SuggestedFix = "Step down supply voltage or insert a voltage divider / clamping zener diode."
                    });
                }
            }

            // 4. Check schematic connection density for floating nodes
            foreach (var net in doc.Nets)
            {
                var pinCount = net.Nodes.Count;
                // Nets with zero or one pin are flagged unless they are named GND in any case,
                // because a ground net may legitimately have one connection.
                if (pinCount <= 1 && !net.Name.Equals("GND", StringComparison.OrdinalIgnoreCase))
                {
                    report.Violations.Add(new PhysicsViolation
                    {
                        Severity = PhysicsViolationSeverity.Warning,
                        Type = PhysicsViolationType.FloatingNode,
                        NetId = net.Id,
                        Message = $"Net '{net.Name}' has only {pinCount} connected pin(s) and is floating.",
                        MeasuredValue = pinCount,
                        LimitValue = 2,
                        Unit = "pins",
                        SuggestedFix = "Connect net to ground, VCC, or tie with a 10k pull-up/pull-down resistor."
                    });
                }
            }

            // Critical entries come only from the early return above, so counting Error entries
            // here covers every failing violation in this path.
            report.Summary = report.Passed
                ? "✓ Physics Verification Passed: All node voltages, component wattages, and thermal bounds are physically sound."
                : $"✗ Physics Verification Failed: Found {report.Violations.Count(v => v.Severity == PhysicsViolationSeverity.Error)} critical/error physical violations.";

            return report;
        }
    }
}
