using System.Reflection;
using System.Text.Json;

namespace Bastion.Core.Education;

/// <summary>
/// Reads lesson content shipped inside the Core assembly: any embedded resource named
/// <c>*Lesson*.json</c>, holding either a JSON array of lessons or a whole CurriculumPackage.
/// It feeds the registry's type initializer, where an exception would make the registry
/// unusable for the rest of the process, so every failure yields fewer lessons instead.
/// </summary>
public static class LessonContentLoader
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static IEnumerable<PhysicsLesson> LoadEmbedded()
    {
        var lessons = new List<PhysicsLesson>();
        try
        {
            var asm = typeof(LessonContentLoader).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                    !name.Contains("lesson", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using var stream = asm.GetManifestResourceStream(name);
                    if (stream == null) continue;
                    using var doc = JsonDocument.Parse(stream);
                    var found = doc.RootElement.ValueKind == JsonValueKind.Array
                        ? doc.RootElement.Deserialize<List<PhysicsLesson>>(JsonOptions)
                        : doc.RootElement.Deserialize<CurriculumPackage>(JsonOptions)?.Lessons;
                    if (found != null) lessons.AddRange(found.Where(l => l != null));
                }
                catch (Exception) { /* a broken resource is skipped; the others still load */ }
            }
        }
        catch (Exception) { }
        return lessons;
    }
}
