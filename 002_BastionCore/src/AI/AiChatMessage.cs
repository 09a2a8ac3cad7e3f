/*
 * Holds one chat message and one co-pilot result, each of which can carry a proposed schematic
 * patch; the message's computed flags classify it by role and report whether a badge or a usable
 * patch is present.
 */
using System;

namespace Bastion.Core.AI
{
    public class AiChatMessage
    {
        public string Role { get; set; } = "user";
        public string Content { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public Bastion.Core.Patch.SchematicPatchDocument? ProposedPatch { get; set; }
        public bool IsApplied { get; set; }
        public string? ActionBadge { get; set; }

        public bool HasActionBadge => !string.IsNullOrEmpty(ActionBadge);
        /// <summary>
        /// The role is compared case-insensitively, so "User" also counts; any other role, even an
        /// empty one, counts as assistant.
        /// </summary>
        public bool IsUser => string.Equals(Role, "user", StringComparison.OrdinalIgnoreCase);
        public bool IsAssistant => !IsUser;
        /// <summary>
        /// A patch whose operation list is null or empty counts as no proposal.
        /// </summary>
        public bool HasProposedPatch => ProposedPatch != null && ProposedPatch.Operations != null && ProposedPatch.Operations.Count > 0;
    }

    public class AiCoPilotExecutionResult
    {
        public string Reply { get; set; } = string.Empty;
        public Bastion.Core.Patch.SchematicPatchDocument? Patch { get; set; }
        public string? SoftwareAction { get; set; }
        public string? ActionDetail { get; set; }
        public string? ActionBadge { get; set; }
        public bool AutoApplyPatch { get; set; }
    }
}
