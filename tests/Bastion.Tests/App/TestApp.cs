using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Bastion.Tests.App.TestApp))]

namespace Bastion.Tests.App;

/// <summary>
/// Headless host for the App's view models and windows. Bastion.App.App waits for the main
/// window, so this host carries the Fluent theme, the Inter font as Program sets it up, and only
/// the App.axaml resources the tested windows load.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" });

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The few App.axaml resources the analysis windows load with StaticResource.
        foreach (var (key, color) in new[] { ("AppBgBrush", "#121214"), ("AppBorderBrush", "#3f3f46"), ("AppTextPrimaryBrush", "#f4f4f5") })
            Resources[key] = new SolidColorBrush(Color.Parse(color));
        Resources["MonoFont"] = new FontFamily("monospace");
    }
}
