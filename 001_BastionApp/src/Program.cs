using System;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using Bastion.Core.Mcp;

namespace Bastion.App;

internal class Program
{
    /// <summary>
    /// Windows clipboard and drag-and-drop need an STA thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Contains("--mcp-stdio"))
        {
            RunMcpStdio();
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new Avalonia.Media.FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
            .LogToTrace();

    /// <summary>
    /// `--mcp-stdio`: the MCP server on stdin and stdout, for clients that start the program
    /// themselves. It serves the workbench's own view model (its circuit, engine and handlers), without a
    /// window; stdout carries only the JSON-RPC replies.
    /// </summary>
    private static void RunMcpStdio()
    {
        var workbench = new ViewModels.MainViewModel();
        var server = workbench.Settings.McpServer;
        // The workbench's auto-start opens the HTTP transport; a stdio client talks over the pipes.
        server.Stop();
        server.TransportMode = "stdio";
        // Requests are read on a worker thread while this one runs the dispatcher loop that the
        // workbench's simulation timer and its UI-thread handlers need; the end of input ends it.
        var done = new CancellationTokenSource();
        Task.Run(() => new BastionMcpStdioRunner(server).RunAsync()).ContinueWith(_ => Dispatcher.UIThread.Post(done.Cancel));
        Dispatcher.UIThread.MainLoop(done.Token);
    }
}
