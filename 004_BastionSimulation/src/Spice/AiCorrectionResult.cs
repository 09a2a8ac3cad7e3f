using System.Collections.Generic;
using Bastion.Core.Patch;

namespace Bastion.Simulation.Spice;

/// <summary>What the self-correction loop did: the reports before and after, each step it took and the patches it applied.</summary>
public sealed class AiCorrectionResult
{
    public bool Success { get; set; }
    public int Attempts { get; set; }
    public PhysicsVerificationReport? InitialReport { get; set; }
    public PhysicsVerificationReport? FinalReport { get; set; }
    public List<string> DiagnosticTrace { get; } = new();
    public List<SchematicPatchDocument> AppliedPatches { get; } = new();
}
