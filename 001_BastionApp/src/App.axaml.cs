/*
 * Sets up the Avalonia application by loading its markup, sending unhandled AppDomain exceptions
 * and unobserved task exceptions to the app log, and opening an error dialog whenever the log
 * raises its error event. On desktop startup it creates the main window. When BASTION_SHOTS names
 * a folder, it runs an unattended capture: after five seconds it drives the main view model into
 * one of three scenarios chosen by environment variables, waits a settle time, renders every open
 * window to a PNG in that folder and shuts down. The capture is a chain of dispatcher timers, so
 * each step runs after its delay on the UI thread without blocking it.
 */
using System;
using System.Linq;
using Bastion.Core.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Bastion.App.ViewModels;
using Bastion.App.Views;

namespace Bastion.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Hook global unhandled exception handlers
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            // ExceptionObject need not be an Exception, so ex can be null; the message then falls
            // back to fixed text and the null exception is passed on.
            var ex = args.ExceptionObject as Exception;
            AppLogService.Instance.LogFatal(ex?.Message ?? "Unhandled domain exception.", ex, "AppDomain");
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, args) =>
        {
            AppLogService.Instance.LogError(args.Exception.Message, args.Exception, "TaskScheduler");
            // Marking the exception observed after logging keeps the runtime from treating it as
            // unobserved.
            args.SetObserved();
        };

        // Hook logging event to trigger modal dialog
        AppLogService.Instance.ErrorOccurred += (entry) =>
        {
            // ShowErrorDialog posts its work to the UI dispatcher, so this handler does not depend
            // on which thread raised the event.
            ShowErrorDialog(entry);
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window or capture mode; any other lifetime
        // goes straight to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            var shotFolder = Environment.GetEnvironmentVariable("BASTION_SHOTS");
            // A whitespace-only value counts as unset, so capture mode needs a real path.
            if (!string.IsNullOrWhiteSpace(shotFolder))
                CaptureWindowsAndExit(desktop, shotFolder);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void CaptureWindowsAndExit(
        IClassicDesktopStyleApplicationLifetime desktop,
        string folder)
    {
        // Created up front, and left as is if it already exists, so the later PNG and errors.txt
        // writes have a target.
        System.IO.Directory.CreateDirectory(folder);
        var timer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        timer.Tick += (_, _) =>
        {
            // Stopped first so the scenario setup runs once.
            timer.Stop();
            // Five seconds is the default for the windows scenario; each run mode replaces it with
            // its requested seconds.
            var settleTime = TimeSpan.FromSeconds(5);

            // Optional: BASTION_SHOT_LESSON=<id> opens the Lessons window
            // pre-scrolled to that lesson.
            if (desktop.MainWindow?.DataContext is MainViewModel vm)
            {
                var sel = Environment.GetEnvironmentVariable("BASTION_SHOT_SELECT");
                // FirstOrDefault leaves SelectedComponent null when no component has that id.
                if (!string.IsNullOrEmpty(sel))
                    vm.SelectedComponent = vm.CurrentSchematic.Components.FirstOrDefault(c => c.Id == sel);
                // BASTION_SHOT_RUN_SECONDS=<s>: start the clock, open the
                // display at 4x and capture the monitor after <s> seconds
                // (movement/entropy smell test beats).
                if (double.TryParse(
                        Environment.GetEnvironmentVariable("BASTION_SHOT_RUN_SECONDS"),
                        out var runSeconds) && runSeconds > 0)
                {
                    vm.SpeedIndex = 4;
                    // The guard keeps an already running simulation from being toggled off.
                    if (!vm.IsSimulating) vm.ToggleSimulation();
                    vm.OpenDisplayMonitor();
                    // This becomes the delay of the final capture timer; for example, 30 waits 30
                    // seconds after this tick before rendering.
                    settleTime = TimeSpan.FromSeconds(runSeconds);
                }
                // BASTION_SHOT_TERMINAL_SECONDS=<s>: apparent realtime 4x,
                // open the Linux terminal, capture after <s> of sim time.
                // BASTION_SHOT_TERMINAL_INPUT=<text> is typed <s-15> in.
                else if (double.TryParse(
                        Environment.GetEnvironmentVariable("BASTION_SHOT_TERMINAL_SECONDS"),
                        out var termSeconds) && termSeconds > 0)
                {
                    vm.SpeedIndex = 4;
                    if (!vm.IsSimulating) vm.ToggleSimulation();
                    vm.OpenLinuxTerminal();
                    settleTime = TimeSpan.FromSeconds(termSeconds);
                    var typed = Environment.GetEnvironmentVariable("BASTION_SHOT_TERMINAL_INPUT");
                    if (!string.IsNullOrEmpty(typed))
                    {
                        // The typing delay is termSeconds minus 15, floored at one second: 40
                        // gives 25 seconds, 10 gives 1 second.
                        var typer = new Avalonia.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(Math.Max(1, termSeconds - 15))
                        };
                        typer.Tick += (_, _) =>
                        {
                            typer.Stop();
                            // The same bytes go to every listed Linux machine with 0 as the second
                            // argument, and a literal backslash-r in the variable becomes a
                            // carriage return so the input can end a line.
                            foreach (var name in vm.UartCapture.LinuxMachines)
                                vm.UartCapture.Send(name, 0,
                                    System.Text.Encoding.UTF8.GetBytes(typed.Replace("\\r", "\r")));
                        };
                        typer.Start();
                    }
                }
                else
                {
                    // When neither run mode is requested, the auxiliary windows are opened so each
                    // one is captured.
                    vm.OpenLessonsWindow();
                    vm.OpenSettings();
                    vm.OpenDocumentation();
                    vm.OpenAbout();
                    vm.OpenTestRunner();
                    vm.OpenSolverComparison();
                    vm.OpenGlossary();

                    var lessonId = Environment.GetEnvironmentVariable("BASTION_SHOT_LESSON");
                    if (!string.IsNullOrWhiteSpace(lessonId))
                    {
                        // The focus is applied to every open LessonsWindow whose data context is a
                        // LessonsViewModel.
                        foreach (var lw in desktop.Windows.OfType<LessonsWindow>())
                            if (lw.DataContext is LessonsViewModel lessonsVm)
                                lessonsVm.FocusLessonById(lessonId);
                    }
                }
            }

            // Grow the window a few seconds in so the panel relayouts invisibly.
            var grow = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            grow.Tick += (_, _) =>
            {
                grow.Stop();
                // This runs two seconds after the first tick, so the lessons windows are already
                // 2800 tall at capture only when settleTime is longer than that.
                foreach (var lw in desktop.Windows.OfType<LessonsWindow>())
                    lw.Height = 2800;
            };
            grow.Start();

            // Render happens in its own wait so a (possibly long) simulation
            // run completes before the open windows are snapshotted.
            var wait = new Avalonia.Threading.DispatcherTimer
            {
                Interval = settleTime
            };
            wait.Tick += (_, _) =>
            {
                wait.Stop();
                var index = 0;
                // ToList snapshots the window list before rendering, and index++ sits inside the
                // Save call, so only windows that render get numbers such as 00_MainWindow.png.
                foreach (var window in desktop.Windows.ToList())
                {
                    try
                    {
                        // Bounds are truncated to whole pixels and clamped to at least 1, so a
                        // zero-sized window still yields a valid bitmap size.
                        var pixelSize = new Avalonia.PixelSize(
                            Math.Max(1, (int)window.Bounds.Width),
                            Math.Max(1, (int)window.Bounds.Height));
                        using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(pixelSize);
                        bitmap.Render(window);
                        bitmap.Save(System.IO.Path.Combine(folder,
                            $"{index++:00}_{window.GetType().Name}.png"),
                            new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
                    }
                    catch (Exception ex)
                    {
                        // Each failing window appends its exception to errors.txt, and the loop
                        // moves on to the next window.
                        System.IO.File.AppendAllText(
                            System.IO.Path.Combine(folder, "errors.txt"),
                            ex + Environment.NewLine);
                    }
                }

                // Shutdown follows only after every window has been attempted.
                desktop.Shutdown();
            };
            wait.Start();
        };
        timer.Start();
    }

    public static void ShowErrorDialog(AppLogEntry entry)
    {
        // Queuing on the UI thread lets any thread call this method.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Without a desktop lifetime and a main window no dialog is shown, and the entry
                // is dropped silently.
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                    desktop.MainWindow != null)
                {
                    // Fatal entries get their own title, and ExceptionType carries the log level
                    // name rather than an exception class.
                    var vm = new ErrorDialogViewModel
                    {
                        Title = entry.Level == LogLevel.Fatal ? "Fatal Exception Intercepted" : "Error Intercepted",
                        UserFriendlyMessage = "Bastion intercepted an unexpected issue. Your circuit and workbench session remain safely active.",
                        Source = entry.Source,
                        ExceptionType = entry.Level.ToString(),
                        ErrorMessage = entry.Message,
                        StackTrace = entry.ExceptionDetails ?? "No additional stack trace details available."
                    };

                    // The console opens owned by the main window, and any failure to open it is
                    // swallowed.
                    vm.RequestOpenConsole += () =>
                    {
                        try
                        {
                            var console = new ConsoleWindow();
                            console.Show(desktop.MainWindow);
                        }
                        catch
                        {
                        }
                    };

                    var window = new ErrorDialogWindow(vm);
                    // The dialog is owned by the main window, and the outer catch swallows any
                    // exception raised while building or showing it.
                    window.Show(desktop.MainWindow);
                }
            }
            catch
            {
            }
        });
    }
}
