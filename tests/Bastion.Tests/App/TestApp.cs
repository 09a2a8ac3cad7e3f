using Avalonia;
using Avalonia.Headless;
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
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize() => Styles.Add(new FluentTheme());
}
