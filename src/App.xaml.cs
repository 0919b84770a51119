using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Fenmetor.Engine;
using Fenmetor.Shell;
using Microsoft.UI.Xaml;
using WinRT;

namespace Fenmetor;

public partial class App : Application
{
    /// <summary>The engine client.</summary>
    public static EngineClient Engine { get; } = new();

    public static MainWindow? Main { get; private set; }

    // null = not started yet; once set, every caller shares the same start.
    private static Task<bool>? _starting;

    /// <summary>The engine's default home: a FENMETOR folder in the user's profile.</summary>
    public static string DefaultHome => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "FENMETOR");

    public App()
    {
        // A --home argument wins; otherwise a bundled app with no home set uses the saved one or the default.
        var args = Environment.GetCommandLineArgs();
        // The value of --home is the argument right after it. A trailing --home with nothing after
        // it counts as absent.
        var home = Array.IndexOf(args, "--home") is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        // A --home folder that does not exist is ignored, and startup falls through to the
        // bundled-app rule below.
        if (home is not null && Directory.Exists(home))
        {
            Environment.SetEnvironmentVariable("JEJUSCRAP_HOME", home);
            Environment.SetEnvironmentVariable("FENMETOR_ENGINE_JSON", Path.Combine(home, "engine.json"));
        }
        else if (EngineConfig.IsBundled && Environment.GetEnvironmentVariable("JEJUSCRAP_HOME") is not { Length: > 0 })
        {
            // Nothing set the home, so take the saved one or, failing that, the default one.
            var dir = Settings.Get("home") is { Length: > 0 } set ? set : DefaultHome;
            // This creates the saved or default home on first run, before the engine reads
            // JEJUSCRAP_HOME. It does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("JEJUSCRAP_HOME", dir);
        }

        // WebView2 keeps its profile in %LOCALAPPDATA%\FENMETOR\WebView2; set before any WebView2 is created.
        Environment.SetEnvironmentVariable(
            "WEBVIEW2_USER_DATA_FOLDER",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "FENMETOR", "WebView2"));

        InitializeComponent();
    }

    /// <summary>
    /// The first caller starts the engine. Every later caller awaits that same task, even after it
    /// has finished with false, because _starting is never reset.
    /// </summary>
    public static Task<bool> EnsureEngineAsync()
        => _starting ??= Engine.StartAsync(EngineConfig.Find());

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Notify.Register();     // before any notification is shown
        IconRefresh.OnceForThisVersion();   // once per installed version

        Main = new MainWindow();
        // Closing the main window ends the engine and the notification registration together.
        Main.Closed += (_, _) =>
        {
            Engine.Dispose();
            Notify.Unregister();
        };
        Main.Activate();

        // An update that was applied quietly while the app was closed.
        var updated = Updates.TakeQuietUpdate();
        // After a quiet update the app relaunches minimized, so the notice waits in
        // ShowQuietUpdated until the window is reopened. A normal launch shows it at once.
        if (Environment.GetCommandLineArgs().Contains(Updates.MinimizedArg))
        {
            (Main.AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Minimize();
            if (updated is not null)
                Main.ShowQuietUpdated(updated);
        }
        else if (updated is { })
            Updates.ShowUpdated(updated);
    }
}
