using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;

[assembly: AvaloniaTestApplication(typeof(Bastion.Tests.App.TestApp))]

namespace Bastion.Tests.App;

/// <summary>
/// Headless host: the program's own App, so every window finds App.axaml's resources and styles,
/// with the Inter font as Program sets it up. App opens the main window only under a desktop
/// lifetime, which the headless platform has not, so each test opens what it needs.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The runner sets the working directory after module initializers have run.
        Directory.SetCurrentDirectory(TestWorkspace.Work);
        return AppBuilder.Configure<Bastion.App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" });
    }
}

/// <summary>
/// The workbench keeps its session, settings, history, projects and exports in the user's folders
/// and the working directory: a test run gets its own, removed at exit. The MCP server does not
/// start on its own there; the MCP test starts it on a port of its own.
/// </summary>
internal static class TestWorkspace
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"bastion-tests-{Environment.ProcessId}");
    public static readonly string Work = Path.Combine(Root, "work");

    [ModuleInitializer]
    internal static void Redirect()
    {
        string home = Directory.CreateDirectory(Path.Combine(Root, "home")).FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Work);
        string storage = Directory.CreateDirectory(Path.Combine(home, ".config", "Bastion")).FullName;
        File.WriteAllText(Path.Combine(storage, "mcp_settings.json"), """{"Port":0,"AutoStart":false}""");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }
}
