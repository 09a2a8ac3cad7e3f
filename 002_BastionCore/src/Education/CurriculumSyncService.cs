using System.Text.Json;

namespace Bastion.Core.Education;

/// <summary>
/// Pulls a CurriculumPackage (plain JSON over HTTP) and merges its lessons into the registry.
/// Callers show the returned message to the user and the MCP server blocks on the task, so a
/// network or format failure is reported in the result rather than thrown.
/// </summary>
public class CurriculumSyncService
{
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static CurriculumSyncService Instance { get; } = new();

    /// <summary>Held in memory only: no caller saves or reloads it.</summary>
    public CurriculumConfig Config { get; } = new();

    /// <summary>
    /// An explicit <paramref name="repoUrl"/> is used for this sync only; Config.RepositoryUrl
    /// stays as it was. The raw download is kept at Config.CachePath for inspection and reuse.
    /// </summary>
    public async Task<(bool Success, string Message, int Count)> SyncFromRepositoryAsync(string? repoUrl = null)
    {
        string url = string.IsNullOrWhiteSpace(repoUrl) ? Config.RepositoryUrl : repoUrl.Trim();
        try
        {
            string json = await s_http.GetStringAsync(url).ConfigureAwait(false);
            var package = JsonSerializer.Deserialize<CurriculumPackage>(json, LessonContentLoader.JsonOptions);
            if (package == null)
                return (false, $"Curriculum sync failed: {url} returned no curriculum package.", 0);

            string? dir = Path.GetDirectoryName(Path.GetFullPath(Config.CachePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(Config.CachePath, json).ConfigureAwait(false);

            int count = PhysicsLessonRegistry.RegisterOrUpdateLessons(package.Lessons);
            Config.LastSyncUtc = DateTime.UtcNow;
            return (true, $"Synced {count} lessons from curriculum {package.Version} ({PhysicsLessonRegistry.AllLessons.Count} lessons in total).", count);
        }
        catch (Exception ex)
        {
            return (false, $"Curriculum sync failed for {url}: {ex.Message}", 0);
        }
    }
}
