using Mivarel.Agent.Core;

namespace Mivarel.Agent;

/// <summary>
/// Single-process tray app.
/// </summary>
internal static class Program {
    /// <summary>The API base. Overridable for dev.</summary>
    public static string ApiBase =>
        Environment.GetEnvironmentVariable("MIVAREL_API") is { Length: > 0 } api ? api.TrimEnd('/') : "https://tordaria.example";

    /// <summary>The version, read off the binary rather than hard-coded.</summary>
    public static readonly string Version =
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    [STAThread]
    private static void Main(string[] args) {
        // One per user; a second instance exits silently.
        using var mutex = new Mutex(true, @"Local\tordaria-agent", out var first);
        // The mutex is held for the whole Main because of the using declaration. Releasing it
        // earlier would let a second instance start.
        if (!first) return;

        ApplicationConfiguration.Initialize();

        // Route UI-thread exceptions to the handler below.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // Last resort: log.
        Application.ThreadException += (_, e) => { Log.Write($"UI error: {e.Exception}"); };
        // This handler can only log. The process still terminates after a non-UI-thread exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { Log.Write($"Fatal: {e.ExceptionObject}"); };
        // SetObserved keeps an unobserved task fault from escalating, after it has been logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write($"Task error: {e.Exception}"); e.SetObserved(); };

        // The flag is present when the process was launched with --autostart among its arguments.
        using var app = new TrayApp(autostart: args.Contains("--autostart"));
        Application.Run(app);
    }
}
