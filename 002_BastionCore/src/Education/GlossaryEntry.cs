namespace Bastion.Core.Education;

/// <summary>One glossary term; the glossary window binds Term and Definition by name.</summary>
public record GlossaryEntry(string Term, string Definition);
