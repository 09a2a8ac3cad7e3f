using System.Net;
using System.Net.Sockets;
using Bastion.Core.Education;

namespace Bastion.Tests.Education;

/// <summary>One collection with the other users of the curriculum settings, so the sync tests never change the shared lesson registry mid-search.</summary>
[Collection("Shared settings")]
public class EducationTests
{
    [Fact]
    public void Search_finds_lessons_with_formulas_and_parts_and_glossary_terms()
    {
        var lesson = PhysicsLessonRegistry.SearchLessons("ohm's law")[0];
        Assert.Equal("resistor_ohms_law", lesson.Id);
        Assert.NotEmpty(lesson.Equations);
        Assert.Contains("std:resistor", lesson.RelatedComponents);

        var hits = GlossaryRegistry.Search("pull-up");
        Assert.Equal("Pull-up resistor", hits[0].Term);
        Assert.InRange(hits.Count, 1, GlossaryRegistry.All.Count - 1);
    }

    [Fact]
    public async Task Sync_from_stub_repository_adds_its_lessons()
    {
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = await File.ReadAllBytesAsync(StubPath(), TestContext.Current.CancellationToken);
            await ctx.Response.OutputStream.WriteAsync(body, TestContext.Current.CancellationToken);
            ctx.Response.Close();
        }, TestContext.Current.CancellationToken);

        var (ok, message, count) = await WithTempCache(cache =>
            CurriculumSyncService.Instance.SyncFromRepositoryAsync($"http://127.0.0.1:{port}/curriculum.json"),
            cache => Assert.True(File.Exists(cache)));
        await serve;

        Assert.True(ok, message);
        Assert.Equal(2, count);
        Assert.Equal("Signals & Filters", PhysicsLessonRegistry.GetLessonById("rc_low_pass_filter")?.Category);
        Assert.Contains(PhysicsLessonRegistry.SearchLessons("duty cycle"), l => l.Id == "pwm_duty_cycle");
        Assert.NotNull(CurriculumSyncService.Instance.Config.LastSyncUtc);
    }

    [Fact]
    public async Task Sync_from_unreachable_repository_reports_failure()
    {
        var (ok, message, count) = await WithTempCache(_ =>
            CurriculumSyncService.Instance.SyncFromRepositoryAsync($"http://127.0.0.1:{FreePort()}/curriculum.json"),
            cache => Assert.False(File.Exists(cache)));

        Assert.False(ok);
        Assert.Equal(0, count);
        Assert.Contains("failed", message);
    }

    private static async Task<T> WithTempCache<T>(Func<string, Task<T>> run, Action<string> check)
    {
        var config = CurriculumSyncService.Instance.Config;
        string saved = config.CachePath;
        string dir = Directory.CreateTempSubdirectory("bastion-curriculum").FullName;
        try
        {
            config.CachePath = Path.Combine(dir, "education", "curriculum_cache.json");
            var result = await run(config.CachePath);
            check(config.CachePath);
            return result;
        }
        finally
        {
            config.CachePath = saved;
            Directory.Delete(dir, true);
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string StubPath()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string path = Path.Combine(dir.FullName, "stubs", "curriculum", "curriculum.json");
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("stubs/curriculum/curriculum.json not found above the test output");
    }
}
