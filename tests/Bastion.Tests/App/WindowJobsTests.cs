/*
 * Opens the workbench's own windows through its menu commands or keys and checks what each shows
 * and does. The internal helpers are shared with other test classes. Open gives a shown main
 * window with the LED example loaded. Opened catches the one window of a type that an action
 * opens. Click presses a button by its text, Texts collects visible lines and Until polls a
 * condition. Tests that change shared settings, the theme or the simulation state put them back in
 * finally.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Bastion.App;
using Bastion.App.Controls;
using Bastion.App.Services;
using Bastion.App.ViewModels;
using Bastion.App.Views;
using Bastion.Core.Patch;
using Bastion.Simulation.Behavioral;
using OllamaStub;
using static Bastion.Tests.Simulation.CircuitBuilder;
using Store = Bastion.Core.Diagnostics.AppLogService;

namespace Bastion.Tests.App;

/// <summary>
/// The workbench's own windows, each opened from its menu command or key as the user opens it. Saving
/// settings writes the shared Drive and curriculum settings, so it runs with their other tests.
/// </summary>
[Collection("Shared settings")]
public class WindowJobsTests
{
    [AvaloniaFact]
    public void Settings_saved_come_back_on_reopening_and_at_the_next_start_and_a_theme_switch_restyles_the_open_windows()
    {
        var (main, vm) = Open();
        // The MCP settings file is saved as text so finally can write it back unchanged.
        string mcpSaved = File.ReadAllText(McpSettings.FilePath);
        try
        {
            var settings = Opened<SettingsWindow>(() => vm.OpenSettingsCommand.Execute(null));
            var form = (SettingsViewModel)settings.DataContext!;
            (form.Temperature, form.SelectedMcpTransportMode, form.GoogleDriveFolderName) = (0.7, "stdio", "bench-folder");
            Click(settings, "Save & Apply");
            // Saving closes the settings window.
            Assert.False(settings.IsVisible);

            var again = Opened<SettingsWindow>(() => vm.OpenSettingsCommand.Execute(null));
            Assert.Equal(0.7, ((SettingsViewModel)again.DataContext!).Temperature);
            // A new service read from the config path shows that the temperature reached the disk,
            // not just memory.
            Assert.Equal(0.7, new AiConfigurationService(AiConfigurationService.Instance.ConfigPath).Settings.Temperature);
            // A new form loads what the next start would see.
            var next = new SettingsViewModel();
            Assert.Equal("stdio", next.SelectedMcpTransportMode);
            Assert.Equal("bench-folder", next.GoogleDriveFolderName);

            vm.SetThemeCommand.Execute("CleanLight");
            // The theme switch restyles windows that are already open, this one and the main
            // window alike.
            Assert.Equal(Color.Parse("#f8fafc"), ((ISolidColorBrush)again.Background!).Color);
            Assert.Equal(Color.Parse("#f8fafc"), ((ISolidColorBrush)main.Background!).Color);
            again.Close();
        }
        finally
        {
            // Restores the dark theme and the MCP file so later tests start from the usual state.
            vm.SetThemeCommand.Execute("Dark");
            File.WriteAllText(McpSettings.FilePath, mcpSaved);
            main.Close();
        }
    }

    [AvaloniaFact]
    public async Task Ollama_model_discovery_lists_the_models_at_the_custom_endpoint()
    {
        // The stub serves these two model names; await using stops it at the end of the test.
        await using var ollama = await OllamaStubServer.StartAsync(["qwen2.5-coder:7b", "phi3:mini"]);
        var form = new SettingsViewModel { SelectedProvider = "Ollama (Local)", CustomEndpointUrl = ollama.BaseUrl };

        await form.DiscoverModelsCommand.ExecuteAsync(null);

        // The model chosen before discovery stays listed, at the top.
        Assert.Equal(["llama3.2:latest", "qwen2.5-coder:7b", "phi3:mini"], form.AvailableModels.Select(m => m.Id));
        // The count covers only the discovered models, not the one kept from before discovery.
        Assert.Equal("2 model(s) available from Ollama (Local).", form.StatusMessage);
    }

    [AvaloniaFact]
    public void F1_shows_the_shortcuts_that_escape_closes_and_help_shows_about()
    {
        var (main, vm) = Open();
        // F1 is pressed on the main window, not on the window it opens.
        var shortcuts = Opened<ShortcutsWindow>(() => main.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null));
        Assert.Contains("Open Physics & Electricity Academy", Texts(shortcuts));
        shortcuts.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(shortcuts.IsVisible);

        var about = Opened<AboutWindow>(() => vm.OpenAboutCommand.Execute(null));
        Assert.Contains("BASTION CIRCUIT DESIGNER", Texts(about));
        Click(about, "Close");
        Assert.False(about.IsVisible);
        main.Close();
    }

    [AvaloniaFact]
    public void Glossary_search_keeps_only_the_matching_terms()
    {
        var (main, vm) = Open();
        var glossary = Opened<GlossaryWindow>(() => vm.OpenGlossaryCommand.Execute(null));
        var list = glossary.FindControl<ItemsControl>("EntryList")!;
        // The unfiltered count is the baseline for the range check below.
        int all = list.ItemCount;

        glossary.FindControl<TextBox>("SearchBox")!.Text = "pull-up";
        // The binding update is flushed and layout rerun so the list reflects the filter.
        Dispatcher.UIThread.RunJobs();
        glossary.UpdateLayout();

        // The filter must narrow the list without emptying it.
        Assert.InRange(list.ItemCount, 1, all - 1);
        Assert.Contains("Pull-up resistor", Texts(glossary));
        Assert.DoesNotContain("555 timer", Texts(glossary));
        main.Close();
    }

    [AvaloniaFact]
    public void F12_console_shows_filters_and_exports_the_log_and_the_error_dialog_asks_for_it()
    {
        var (main, vm) = Open();
        // A unique tag keeps these checks from matching log entries that other tests wrote to the
        // shared store.
        string tag = Guid.NewGuid().ToString("N");
        Store.Instance.LogInfo("info " + tag, "Bench");
        Store.Instance.LogWarning("warning " + tag, "Bench");
        var console = Opened<ConsoleWindow>(() => main.KeyPress(Key.F12, RawInputModifiers.None, PhysicalKey.F12, null));
        var log = (ConsoleViewModel)console.DataContext!;
        // Console lines carry a prefix before the message, so only the ending is compared.
        Assert.Contains(Texts(console), t => t.EndsWith("info " + tag));

        log.SelectedLevelFilter = "Warning";
        // With the Warning filter, exactly one tagged entry remains, so the info entry is hidden.
        Assert.Equal("warning " + tag, Assert.Single(log.DisplayEntries, e => e.Message.EndsWith(tag)).Message);
        string file = Path.Combine(Path.GetTempPath(), $"bastion-console-{tag}.log");
        string before = log.LogFilePath;
        try
        {
            log.LogFilePath = file;
            Click(console, "Save");
            // The saved file still holds the info entry, so Save writes more than the filtered
            // view shows.
            Assert.Contains("info " + tag, File.ReadAllText(file));
        }
        finally
        {
            log.LogFilePath = before;
            File.Delete(file);
        }
        console.Close();

        var dialogVm = new ErrorDialogViewModel { ErrorMessage = "save failed " + tag };
        bool asked = false;
        dialogVm.RequestOpenConsole += () => asked = true;
        var dialog = new ErrorDialogWindow(dialogVm);
        dialog.Show();
        Assert.Contains("save failed " + tag, Texts(dialog));
        // The dialog's button raises RequestOpenConsole and closes the dialog.
        Click(dialog, "Open Logs Console");
        Assert.True(asked);
        Assert.False(dialog.IsVisible);
        main.Close();
    }

    [AvaloniaFact]
    public async Task Display_monitor_shows_the_lcd_oled_and_tft_of_the_running_sketch()
    {
        var (main, vm) = Open();
        vm.NewSheet();
        vm.ApplyPatch(new SchematicPatchDocument
        {
            Operations =
            [
                Part("U1", "std:arduino_uno", parameters: new() { ["firmware"] = """
                    #include <LiquidCrystal_I2C.h>
                    #include <Adafruit_SSD1306.h>
                    #include <Adafruit_ST7735.h>
                    LiquidCrystal_I2C lcd(0x27, 16, 2);
                    Adafruit_SSD1306 display(128, 64);
                    Adafruit_ST7735 tft(10, 9, 8);
                    void setup() {
                      lcd.init(); lcd.backlight(); lcd.print("Hello");
                      display.begin(SSD1306_SWITCHCAPVCC, 0x3C); display.clearDisplay(); display.fillRect(10, 20, 4, 3, WHITE); display.display();
                      tft.initR(INITR_BLACKTAB); tft.fillScreen(ST77XX_BLUE);
                    }
                    void loop() {}
                    """ }),
                Part("LCD9", "std:lcd_1602_i2c"), Part("OLED9", "std:oled_ssd1306"), Part("TFT9", "std:tft_st7735"),
                .. Net("GND", "U1.GND", "LCD9.GND", "OLED9.GND", "TFT9.GND"), .. Net("5V", "U1.5V", "LCD9.VCC", "TFT9.VCC"),
                .. Net("3V3", "U1.3V3", "OLED9.VCC", "TFT9.LED"), .. Net("SDA", "U1.A4_SDA", "LCD9.SDA", "OLED9.SDA"),
                .. Net("SCL", "U1.A5_SCL", "LCD9.SCL", "OLED9.SCL"), .. Net("CS", "U1.D10_SS", "TFT9.CS"), .. Net("DC", "U1.D9_PWM", "TFT9.DC"),
                .. Net("RST", "U1.D8", "TFT9.RST"), .. Net("MOSI", "U1.D11_MOSI", "TFT9.MOSI"), .. Net("SCK", "U1.D13_SCK", "TFT9.SCK"),
            ]
        });
        vm.SpeedIndex = 4;
        // Starts the simulation so the sketch runs and drives the three displays.
        vm.ToggleSimulation();
        var monitor = Opened<DisplayMonitorWindow>(() => vm.OpenDisplayMonitorCommand.Execute(null));
        try
        {
            // Waits up to 60 s until the registry shows each display in the state the sketch sets.
            await Until(() => DisplayRegistry.Find("TFT9")?.Surface is TftDisplayDevice { Lit: true }
                              && DisplayRegistry.Find("OLED9")?.Surface is OledSsd1306Device { PanelLit: true }
                              && DisplayRegistry.Find("LCD9")!.Surface.TextLines[0].StartsWith("Hello"), 60);
            // The monitor redraws its captions on its own timer, which a busy UI thread delays.
            string[] captions = ["LCD9  ·  LCD  ·  powered  ·  16x2  ·  backlight on", "OLED9  ·  OLED  ·  powered  ·  128x64  ·  lit",
                                 "TFT9  ·  TFT  ·  powered  ·  128x160  ·  ST7735  ·  lit"];
            // On timeout, the failure message lists every line the monitor currently shows.
            await Until(() => captions.All(c => Texts(monitor).Any(t => t.StartsWith(c))), 20, () => string.Join(" | ", Texts(monitor)));
            monitor.UpdateLayout();

            // Each DisplayView in the monitor is matched to the component it shows.
            var shown = monitor.GetVisualDescendants().OfType<DisplayView>().Select(v => v.Entry!.ComponentId).ToList();
            Assert.Contains("LCD9", shown);
            Assert.Contains("OLED9", shown);
            Assert.Contains("TFT9", shown);
        }
        finally
        {
            // Stops the simulation even when an assertion failed.
            vm.ToggleSimulation();
            main.Close();
        }
    }

    [AvaloniaFact]
    public async Task Linux_terminal_shows_the_duo_console_booting_its_kernel_parameter_and_types_into_it()
    {
        var (main, vm) = Open();
        vm.NewSheet();
        vm.ApplyPatch(new SchematicPatchDocument
        {
            Operations =
            [
                Part("U1", "std:milkv_duo", parameters: new()
                {
                    ["os"] = "linux", ["kernel"] = "/usr/lib/u-boot/qemu-riscv64_smode/u-boot.bin", ["ramBytes"] = 134217728,
                }),
                Part("V1", "std:dc_voltage_source", "5V"), .. Net("VSYS", "V1.+", "U1.VSYS"), .. Net("GND", "V1.-", "U1.GND1"),
            ]
        });
        vm.ToggleSimulation();                                   // the Linux board's speed and step
        vm.ToggleSimulation();                                   // frames are stepped below, not by the timer
        var terminal = Opened<LinuxTerminalWindow>(() => vm.OpenLinuxTerminalCommand.Execute(null));
        var view = terminal.FindControl<TerminalView>("Terminal")!;
        string Screen() => view.Screen?.GetAllText() ?? "";
        // Steps the simulation by hand with a 1 ms pause for up to 120 s, then fails with the
        // screen's text if the condition still does not hold.
        async Task Run(Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 120) { vm.StepSimulation(); await Task.Delay(1); }
            Assert.True(done(), Screen());
        }
        try
        {
            // Each step waits on the screen: the autoboot prompt, then the "=>" prompt after a key
            // stops it, then the version output after the typed command.
            await Run(() => Screen().Contains("Hit any key to stop autoboot"));
            terminal.KeyTextInput(" ");
            await Run(() => Screen().TrimEnd().EndsWith("=>"));
            terminal.KeyTextInput("version");
            terminal.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
            await Run(() => Screen().Contains("riscv64-linux-gnu-gcc"));
        }
        finally
        {
            main.Close();
        }
    }

    /// <summary>A main window as App opens it, with the LED example open in it.</summary>
    internal static (MainWindow, MainViewModel) Open()
    {
        // The size is fixed so layouts come out the same on every run.
        var window = new MainWindow { Width = 1440, Height = 900 };
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        // Loads the LED example from the repository, the same as opening a sheet.
        vm.OnOpenSheetRequested(Path.Combine(RepoRoot(), "examples", "led_resistor_circuit.eda.json"));
        return (window, vm);
    }

    /// <summary>The one window of the type that the action opened.</summary>
    internal static T Opened<T>(Action open) where T : Window
    {
        var windows = new List<Window>();
        // A class handler sees every window that opens; disposing it at the end of the method
        // removes it again.
        using var _ = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => windows.Add((Window)s!));
        open();
        // Exactly one window of the type must open; any others opened by the action are ignored.
        var window = Assert.Single(windows.OfType<T>());
        window.UpdateLayout();
        return window;
    }

    /// <summary>Runs the command or the click handler of the button that shows the text, as a click does.</summary>
    internal static void Click(Window window, string content)
    {
        // A button matches when any TextBlock inside it shows the text, whether or not it is the
        // direct content.
        var button = window.GetVisualDescendants().OfType<Button>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == content));
        // Buttons without a command run their click handler through the raised event; otherwise
        // CanExecute must allow the click first.
        if (button.Command is null) button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else
        {
            Assert.True(button.Command.CanExecute(button.CommandParameter));
            button.Command.Execute(button.CommandParameter);
        }
    }

    internal static List<string> Texts(Window window)
        => window.GetVisualDescendants().OfType<TextBlock>().SelectMany(t => (t.Text ?? "").Split('\n')).ToList();

    internal static async Task Until(Func<bool> done, int seconds = 20, Func<string>? why = null)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) await Task.Delay(50);
        Assert.True(done(), why?.Invoke());
    }

    internal static string RepoRoot()
    {
        // Walks up from the test binary's folder to the first folder holding the solution file,
        // and throws if none is found.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Bastion.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("Bastion.sln");
    }
}
