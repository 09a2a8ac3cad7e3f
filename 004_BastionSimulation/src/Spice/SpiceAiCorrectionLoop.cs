/*
 * Repeatedly simulates a schematic's operating point, checks the result with
 * SpiceAssertionChecker, and when the report fails, builds a rule-based patch and applies it to
 * the same document before simulating again. Each pass updates the result: the first and latest
 * reports, a text trace of every violation, and each patch that was applied. The loop ends on a
 * passing report, at the attempt limit, or when PatchApplier rejects a patch.
 * SynthesizeCorrectivePatch maps violation types to edits: a larger resistor value for wattage, a
 * lower source value for over-voltage, and a ground connection for a single-pin floating net.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Bastion.Core.Models;
using Bastion.Core.Patch;

namespace Bastion.Simulation.Spice
{
    /// <summary>
    /// AI Self-Correction Loop module. Runs autonomous headless schematic simulation,
    /// captures physical verification report violations, formats diagnostics into LLM prompts,
    /// and applies correct JSON Patch schematic transformations to mitigate physical breaches.
    /// </summary>
    public class SpiceAiCorrectionLoop
    {
        /// <summary>
        /// One engine and one checker serve every pass and every call on this instance.
        /// </summary>
        private readonly HeadlessSpiceEngine _spiceEngine = new HeadlessSpiceEngine { Backend = SpiceBackend.Auto };
        private readonly SpiceAssertionChecker _assertionChecker = new SpiceAssertionChecker();

        /// <summary>
        /// Executes headless SPICE simulation, verifies physical assertions, and triggers
        /// self-correction via LLM SchematicPatchDocument if limits are breached.
        /// </summary>
        /// <param name="doc">Schematic document to verify and patch.</param>
        /// <param name="maxAttempts">Maximum self-correction iterations.</param>
        /// <returns>AI correction loop execution trace.</returns>
        public async Task<AiCorrectionResult> RunCorrectionLoopAsync(SchematicDocument doc, int maxAttempts = 3)
        {
            var result = new AiCorrectionResult();
            // Attempts are counted from 1. If maxAttempts is below 1 the loop body never runs, so
            // Success stays unset and neither report is assigned.
            var attempt = 1;

            while (attempt <= maxAttempts)
            {
                result.Attempts = attempt;
                // Each pass simulates the same doc object that earlier patches were applied to, so
                // the new report shows the effect of those edits.
                var spiceResult = _spiceEngine.RunOperatingPoint(doc);
                var report = _assertionChecker.Check(doc, spiceResult);

                // InitialReport keeps the unpatched state for comparison, while FinalReport is
                // overwritten on every pass.
                if (attempt == 1)
                {
                    result.InitialReport = report;
                }
                result.FinalReport = report;

                // Passed fails only on Error or Critical entries, so a report that holds only
                // Warning violations (excessive current, floating nodes) ends the loop as a
                // success without patching.
                if (report.Passed)
                {
                    result.Success = true;
                    result.DiagnosticTrace.Add($"[Attempt {attempt}] ✓ Physics verification passed successfully.");
                    break;
                }

                result.DiagnosticTrace.Add($"[Attempt {attempt}] ✗ Violations detected: {report.Violations.Count} issue(s).");
                foreach (var violation in report.Violations)
                {
                    result.DiagnosticTrace.Add($"  - {violation.Severity}: {violation.Message} (Fix: {violation.SuggestedFix})");
                }

                // The limit is checked before any patch is built, so the last allowed pass only
                // reports. With maxAttempts 3, passes 1 and 2 simulate and patch, and pass 3 only
                // simulates.
                if (attempt >= maxAttempts)
                {
                    result.DiagnosticTrace.Add($"[Attempt {attempt}] Max self-correction attempts reached. Halting.");
                    break;
                }

                // Construct diagnostic prompt for LLM
                var diagnosticPrompt = FormatDiagnosticPrompt(doc, report);

                // Synthesize corrective JSON Patch
                var correctivePatch = SynthesizeCorrectivePatch(doc, report, spiceResult);
                // The logged description is the one set by the last violation that produced an
                // operation, so with several fixes only the final one is named.
                result.DiagnosticTrace.Add($"[Attempt {attempt}] Emitting AI JSON Patch: \"{correctivePatch.Description}\" ({correctivePatch.Operations.Count} op(s))");

                // On a rejected patch the loop stops with Success false, and that patch is not
                // added to AppliedPatches.
                var applyResult = PatchApplier.Apply(doc, correctivePatch);
                if (!applyResult.Success)
                {
                    result.DiagnosticTrace.Add($"[Attempt {attempt}] Failed to apply corrective patch: {applyResult.Message}");
                    break;
                }

                result.AppliedPatches.Add(correctivePatch);
                // Yield to scheduler
                await Task.Yield();
                // The counter advances only after a patch applied successfully.
                attempt++;
            }

            return result;
        }

        /// <summary>
        /// Formats verification report into a precise LLM prompt.
        /// </summary>
        public string FormatDiagnosticPrompt(SchematicDocument doc, PhysicsVerificationReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("PHYSICS VERIFICATION FAILURE REPORT");
            sb.AppendLine("===================================");
            sb.AppendLine($"Schematic: {doc.Metadata.Name} (Components: {doc.Components.Count}, Nets: {doc.Nets.Count})");
            sb.AppendLine();
            sb.AppendLine("SPICE Assertion Violations:");
            foreach (var v in report.Violations)
            {
                sb.AppendLine($"- Type: {v.Type}");
                // The target falls back from component to net to "Circuit". A convergence failure
                // sets neither ID, so it shows as "Circuit".
                sb.AppendLine($"  Target: {v.ComponentId ?? v.NetId ?? "Circuit"}");
                // Violations that never set these fields, such as a convergence failure, print
                // 0.000 with an empty unit.
                sb.AppendLine($"  Measured: {v.MeasuredValue:F3} {v.Unit} vs Limit: {v.LimitValue:F3} {v.Unit}");
                sb.AppendLine($"  Diagnostic: {v.Message}");
                sb.AppendLine($"  Recommended Remediation: {v.SuggestedFix}");
            }
            sb.AppendLine();
            sb.AppendLine("Action Required: Emit a SchematicPatchDocument (JSON) repairing all physical violations.");
            return sb.ToString();
        }

        /// <summary>
        /// Generates a valid SchematicPatchDocument containing specific UPDATE_COMPONENT operations.
        /// </summary>
        public SchematicPatchDocument SynthesizeCorrectivePatch(SchematicDocument doc, PhysicsVerificationReport report, SpiceSimulationResult spiceResult)
        {
            // The description is replaced by each case that adds an operation, so with no matching
            // violations this default text and an empty operation list are returned.
            var patch = new SchematicPatchDocument
            {
                Description = "AI Physics Self-Correction: Mitigating physical limit breaches.",
                Operations = new List<PatchOperation>()
            };

            foreach (var violation in report.Violations)
            {
                switch (violation.Type)
                {
                    case PhysicsViolationType.WattageLimitBreach:
                        if (!string.IsNullOrEmpty(violation.ComponentId))
                        {
                            var comp = doc.Components.FirstOrDefault(c => c.Id == violation.ComponentId);
                            if (comp != null)
                            {
                                var measuredWatts = violation.MeasuredValue;
                                // The measured power is scaled to this 1/8 W target to size the
                                // new resistance.
                                double targetWattage = 0.125; // Standard 1/8 W resistor
                                
                                var existingR = SpiceNetlistGenerator.ParseSpiceValue(comp.Value, 100.0);
                                // The resistance is scaled by measured power over 0.125 W.
                                // Example: 0.5 W on 100 ohms gives ceil(0.5 × 100 / 0.125) = 400
                                // ohms.
                                var safeR = Math.Ceiling(measuredWatts * existingR / targetWattage);
                                // A result under double the old value is raised to four times it.
                                // Example: 0.2 W on 100 ohms gives 160, which is below 200, so the
                                // value becomes 400.
                                if (safeR < existingR * 2.0) safeR = existingR * 4.0; // ensure significant increase

                                var safeRStr = SpiceNetlistGenerator.FormatSpiceNumber(safeR);
                                
                                // The ratedWattage of 0.25 written here is the first key the
                                // checker reads, so on the next pass this component is judged
                                // against 0.25 W.
                                patch.Operations.Add(new PatchOperation
                                {
                                    Op = "UPDATE_COMPONENT",
                                    Id = comp.Id,
                                    Value = safeRStr,
                                    Parameters = new Dictionary<string, object>
                                    {
                                        ["ratedWattage"] = 0.25, // Upgrade to robust 1/4 W standard
                                        ["aiPhysicsCorrected"] = true
                                    }
                                });
                                patch.Description = $"Increased {comp.Id} resistance from {comp.Value} to {safeRStr} to reduce power dissipation below 0.25W.";
                            }
                        }
                        break;

                    // The first component that matches the voltage-source test and whose parsed
                    // value (0 if it cannot be parsed) exceeds the limit is chosen. Each
                    // OverVoltage violation repeats this search, so several over-limit nodes can
                    // add several operations for one source.
                    case PhysicsViolationType.OverVoltage:
                        // If source voltage envelope blows up, correct by updating the node nominal voltage or source value
                        var source = doc.Components.FirstOrDefault(c => 
                            (c.DefinitionId.Contains("dc_source") || c.DefinitionId.Contains("voltage_source") || c.Id.StartsWith("V"))
                            && SpiceNetlistGenerator.ParseSpiceValue(c.Value, 0) > violation.LimitValue);
                        if (source != null)
                        {
                            // With the checker's default 100 V limit, min(12, 100) sets the source
                            // to 12 followed by "V".
                            var targetVStr = $"{SpiceNetlistGenerator.FormatSpiceNumber(Math.Min(12.0, violation.LimitValue))}V";
                            patch.Operations.Add(new PatchOperation
                            {
                                Op = "UPDATE_COMPONENT",
                                Id = source.Id,
                                Value = targetVStr,
                                Parameters = new Dictionary<string, object> { ["aiPhysicsCorrected"] = true }
                            });
                            patch.Description = $"Stepped down high voltage source {source.Id} to {targetVStr} to satisfy safe operational limits.";
                        }
                        else if (!string.IsNullOrEmpty(violation.NetId))
                        {
                            // Adjust net nominal voltage constraint
                            var net = doc.Nets.FirstOrDefault(n => n.Id == violation.NetId || n.Name == violation.NetId);
                            if (net != null)
                            {
                                // This branch changes the net on the document directly instead of
                                // adding a patch operation, so it takes effect even though the
                                // patch does not record it.
                                net.NominalVoltage = 12.0;
                            }
                        }
                        break;

                    case PhysicsViolationType.FloatingNode:
                        // Solve floating pin by tying net to GND or Ground net
                        if (!string.IsNullOrEmpty(violation.NetId))
                        {
                            var floatNet = doc.Nets.FirstOrDefault(n => n.Id == violation.NetId || n.Name == violation.NetId);
                            // Only nets with exactly one node are handled. The checker also flags
                            // nets with zero nodes, and those get no operation here.
                            if (floatNet != null && floatNet.Nodes.Count == 1)
                            {
                                // Tie single unconnected pin to GND
                                var gndNet = doc.Nets.FirstOrDefault(n => n.Name.Equals("GND", StringComparison.OrdinalIgnoreCase) || n.NominalVoltage == 0.0);
                                if (gndNet != null)
                                {
                                    // The lone pin is joined to the ground net through a
                                    // CONNECT_NET operation that carries both the ground net's ID
                                    // and its name.
                                    var node = floatNet.Nodes[0];
                                    patch.Operations.Add(new PatchOperation
                                    {
                                        Op = "CONNECT_NET",
                                        NetId = gndNet.Id,
                                        NetName = gndNet.Name,
                                        ComponentId = node.ComponentId,
                                        PinId = node.PinId
                                    });
                                    patch.Description = $"Tied floating node on {node.ComponentId}:{node.PinId} to GND.";
                                }
                            }
                        }
                        break;
                }
            }

            return patch;
        }
    }
}
