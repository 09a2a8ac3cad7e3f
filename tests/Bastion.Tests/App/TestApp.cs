using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Bastion.Tests.App.TestApp))]

namespace Bastion.Tests.App;

/// <summary>
/// Headless host for the App's view models and code-built windows. Bastion.App.App waits for the
/// main window, so this host carries only the Fluent theme, not App.axaml's resources.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).WithInterFont();

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The few App.axaml resources the analysis windows load with StaticResource.
        foreach (var (key, color) in new[] { ("AppBgBrush", "#121214"), ("AppBorderBrush", "#3f3f46"), ("AppTextPrimaryBrush", "#f4f4f5") })
            Resources[key] = new SolidColorBrush(Color.Parse(color));
        Resources["MonoFont"] = new FontFamily("monospace");
    }
}
