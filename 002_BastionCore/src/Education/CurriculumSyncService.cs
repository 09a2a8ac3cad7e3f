namespace Bastion.Core.Education;
// SKELETON: replaced by the real implementation.
public class CurriculumSyncService
{
    public static CurriculumSyncService Instance { get; } = new();
    public CurriculumConfig Config { get; } = new();
    public Task<(bool Success, string Message, int Count)> SyncFromRepositoryAsync(string? repoUrl = null) => throw new NotImplementedException();
}
public static class LessonContentLoader { public static IEnumerable<PhysicsLesson> LoadEmbedded() => []; }
public record GlossaryEntry(string Term, string Definition);
public static class GlossaryRegistry { public static IReadOnlyList<GlossaryEntry> All => []; public static IReadOnlyList<GlossaryEntry> Search(string? q) => []; }
