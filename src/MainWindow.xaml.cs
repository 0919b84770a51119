/*
 * Runs the main window: a cover with a spinner stays up while the web screen starts, and it turns
 * into an error or update message when needed. The window's position and size are restored at
 * startup and saved as the user moves it. Updates are checked hourly and can be applied quietly
 * while the window is minimized. While a download is running, closing the window is held back.
 * Engine and update events can arrive on other threads, so their handlers re-queue themselves onto
 * the UI dispatcher before touching any control.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Graphics;
using WinRT.Interop;

namespace Fenmetor;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Used only by IsForeground, which compares the result with this window's handle.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    /// <summary>
    /// Comes from --day or SetOpenDay, and is read only when the web screen is first started.
    /// </summary>
    string? _openDay;
    Shell.WebScreen? _screen;
    readonly DateTime _opened = DateTime.Now;
    readonly DispatcherQueueTimer _coverClock, _busyDelay, _updateClock;
    /// <summary>
    /// The last value the engine reported through Waiting; ShowBusy and HideCover check it so the
    /// busy bar appears only while work is still pending.
    /// </summary>
    bool _waiting;

    public MainWindow()
    {
        InitializeComponent();
        Title = AppInfo.Title;
        ApplyTheme(Shell.Theme.Current);

        CoverMark.IsActive = true;
        _coverClock = DispatcherQueue.CreateTimer();
        _coverClock.Interval = TimeSpan.FromSeconds(1);
        _coverClock.Tick += (_, _) =>
        {
            // Example: 5 seconds after opening, the note reads the seconds count plus the
            // first-launch hint; before 3 seconds the XAML text stays.
            int s = (int)(DateTime.Now - _opened).TotalSeconds;
            if (s >= 3) CoverNote.Text = $"{s}초째 · PC를 켠 뒤 처음 열 때는 1분 가까이 걸릴 수 있습니다";
        };
        _coverClock.Start();

        // 짧은 기다림에는 작업줄을 깜빡이지 않도록 잠깐 늦춰서 보인다.
        _busyDelay = DispatcherQueue.CreateTimer();
        // Waits of 300 ms or less end before Tick fires, because OnWaiting(false) stops the timer,
        // so the bar never shows.
        _busyDelay.Interval = TimeSpan.FromMilliseconds(300);
        _busyDelay.IsRepeating = false;
        _busyDelay.Tick += (_, _) => ShowBusy();
        App.Engine.Waiting += OnWaiting;

        // Created in the constructor, so every later Tray?.… call has an icon unless startup
        // disposed it for a restart.
        Tray = new Shell.TrayIcon(Hwnd, DispatcherQueue);

        // 창이 떠 있는 동안 한 시간마다 새 버전을 찾고, 받아 두었으면 조용히 들인다.
        _updateClock = DispatcherQueue.CreateTimer();
        _updateClock.Interval = TimeSpan.FromHours(1);
        // This timer only starts at the end of OpenAsync, after the startup update check, so the
        // hourly check never races it.
        _updateClock.Tick += async (_, _) => { await Shell.Updates.CheckLaterAsync(); TryQuietUpdate(); };
        // App.Engine and Shell.Updates outlive the window, so its handlers are removed here. The
        // debounce timer is stopped and the position is written once more directly.
        Closed += (_, _) =>
        {
            App.Engine.Waiting -= OnWaiting;
            Shell.Updates.Changed -= OnUpdateChanged;
            _saveClock?.Stop();
            SaveWindow();
            _screen?.Close();
            Tray?.Dispose();
        };
        AppWindow.Closing += OnClosing;
        Shell.Updates.Changed += OnUpdateChanged;
        // Every activation except losing focus notifies the running screen.
        Activated += (_, e) => { if (e.WindowActivationState != WindowActivationState.Deactivated) _screen?.Activated(); };

        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "fenmetor.ico"));

        // --size나 --debug-port로 띄운 시험 실행은 창 자리를 저장하지 않는다.
        string[] args = Environment.GetCommandLineArgs();
        _openDay = Arg("--day", args);
        // --debug-port counts as a flag even without a value after it, while --size needs one.
        _testRun = Arg("--size", args) != null || args.Contains("--debug-port");

        // --size가 있으면 그 크기로, 없으면 저장된 자리로 연다.
        string? spec = Arg("--size", args);
        string[]? wh = spec?.Split('x');
        // "1024x768" gives 1024×768; "1024", "1024x" or "ax768" fail to parse and fall back to the
        // saved position.
        if (wh is { Length: 2 } && int.TryParse(wh[0], out int w) && int.TryParse(wh[1], out int h))
            AppWindow.Resize(new SizeInt32(w, h));
        else RestoreWindow();
        TrackWindow();

        // Fire-and-forget: the constructor returns while the update check and screen start
        // continue on the UI thread.
        _ = OpenAsync(Arg("--page", args) ?? "today");
    }

    /// <summary>실행 인수에서 name 바로 뒤의 값. 없으면 null.</summary>
    static string? Arg(string name, string[] args)
    {
        // Example: ["app","--page","news"] with "--page" gives "news"; if the flag is the last
        // argument there is no value, so the result is null.
        int i = Array.IndexOf(args, name);
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    private async System.Threading.Tasks.Task OpenAsync(string page)
    {
        // 시작할 때 받아 둔 새 버전이 있으면 들이고 다시 연다. 그때는 여기서 멈춘다.
        bool restarting = false;
        try
        {
            // The last callback releases the tray and engine before a restart. Any exception
            // counts as "not restarting", so the app still opens normally.
            restarting = await Shell.Updates.UpdateOnStartAsync((what, how) => ShowUpdateCover(what, how),
                () => { Tray?.Dispose(); App.Engine.Dispose(); });
        }
        catch (Exception) { }
        if (restarting) return;

        // The engine starts in the background; Go does not wait for it.
        _ = App.EnsureEngineAsync();
        Go(page);
        _updateClock.Start();
    }

    /// <summary>내려받는 동안은 화면 대신 이 표시가 보인다 — 멈춘 것처럼 보이지 않게 하려고 받은 양을 숨기지 않는다.</summary>
    void ShowUpdateCover(string what, string how)
    {
        // Update progress may be reported from a background thread, so the call is re-posted to
        // the UI dispatcher.
        if (!DispatcherQueue.HasThreadAccess)
        { DispatcherQueue.TryEnqueue(() => ShowUpdateCover(what, how)); return; }
        // Stopped so the elapsed-seconds tick cannot overwrite the download text.
        _coverClock.Stop();
        CoverText.Text = what;
        CoverNote.Text = how;
    }

    /// <summary>
    /// 닫힐 때 저장한 위치를 쓴다. 그래야 창을 옮기거나 줄여 둔 사람이 줄지 않는다.
    /// 첫 실행이거나 모니터 구성이 바뀌었으면 중앙에 작게 놓아, 어느 기기에서나 처음 모습이 같다.
    /// </summary>
    const string WindowKey = "window";
    const int MinWidth = 800, MinHeight = 500;

    /// <summary>
    /// Updated only while the window is neither maximized nor minimized, so un-maximizing next time
    /// returns to this rectangle.
    /// </summary>
    RectInt32? _normal;       // 일반 창일 때의 자리와 크기
    bool _maximized;

    void RestoreWindow()
    {
        // The stored form is "x,y,width,height,maximized", e.g. "100,50,1200,800,1". Any other
        // count or a non-number falls through to the centered default.
        string[] s = (Settings.Get(WindowKey) ?? "").Split(',');
        if (s.Length == 5 && s.Take(4).All(p => int.TryParse(p, out _)))
        {
            int[] v = s.Take(4).Select(int.Parse).ToArray();
            var rect = new RectInt32(v[0], v[1], v[2], v[3]);
            if (Fits(ref rect))
            {
                AppWindow.MoveAndResize(rect);
                _normal = rect;
                // Moving to the normal rectangle first means un-maximizing later lands there.
                if (s[4] == "1" && AppWindow.Presenter is OverlappedPresenter p) { p.Maximize(); _maximized = true; }
                return;
            }
        }

        RectInt32 area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        int cw = Math.Min(DefaultSize.Width, area.Width);
        int ch = Math.Min(DefaultSize.Height, area.Height);
        // Example: a work area of 1920×1040 at 0,0 gives 1280×820 at (320,110). On a 1366×728 area
        // the window fills it at its corner.
        RectInt32 centered = new(area.X + (area.Width - cw) / 2, area.Y + (area.Height - ch) / 2, cw, ch);
        AppWindow.MoveAndResize(centered);
        _normal = centered;
    }

    static readonly SizeInt32 DefaultSize = new(1280, 820);

    /// <summary>저장된 자리가 지금의 화면 구성 안의 보이는 작업 영역인지 확인한다.</summary>
    static bool Fits(ref RectInt32 rect)
    {
        // Example: a 1200×800 rect at (100,50) on a 1920×1040 work area at 0,0 overlaps 1200 px
        // horizontally, and its Y of 50 lies within -8..980, so it fits unchanged.
        if (rect.Width < MinWidth || rect.Height < MinHeight) return false;
        var area = DisplayArea.GetFromRect(rect, DisplayAreaFallback.None);
        if (area is null) return false;
        RectInt32 wa = area.WorkArea;
        int overlap = Math.Min(rect.X + rect.Width, wa.X + wa.Width) - Math.Max(rect.X, wa.X);
        // The title bar may sit at most 8 px above the work area and at least 60 px above its
        // bottom edge. At least 200 px must overlap horizontally, so the window can still be
        // grabbed.
        if (rect.Y < wa.Y - 8 || rect.Y > wa.Y + wa.Height - 60 || overlap < 200) return false;
        // Shrinks the rect to the work area's size when the monitor became smaller; the position
        // is kept.
        rect = new RectInt32(rect.X, rect.Y,
            Math.Min(rect.Width, wa.Width), Math.Min(rect.Height, wa.Height));
        return true;
    }

    DispatcherQueueTimer? _saveClock;

    void TrackWindow()
    {
        // Closed가 발생하지 않고 프로세스가 죽는 경로(로그오프·강제 종료)에서도 마지막 자리를 남긴다. 끄면 다음에도 이 자리다.
        _saveClock = DispatcherQueue.CreateTimer();
        _saveClock.Interval = TimeSpan.FromSeconds(1);
        _saveClock.IsRepeating = false;
        _saveClock.Tick += (_, _) => SaveWindow();
        AppWindow.Changed += (sender, e) =>
        {
            // Other changes, such as z-order or visibility, neither move the window nor trigger a
            // save.
            if (!e.DidPositionChange && !e.DidSizeChange && !e.DidPresenterChange) return;
            var state = (sender.Presenter as OverlappedPresenter)?.State;
            if (state == OverlappedPresenterState.Minimized)
            {
                // 최소화하면 받아 둔 새 버전을 조용히 들인다.
                if (e.DidPresenterChange) TryQuietUpdate();
                return;
            }
            // 다시 열면 조용히 들인 업데이트를 알린다.
            if (e.DidPresenterChange) ClearQuietUpdated();
            _maximized = state == OverlappedPresenterState.Maximized;
            if (!_maximized) _normal = new(sender.Position.X, sender.Position.Y, sender.Size.Width, sender.Size.Height);
            // Restarting the one-shot timer debounces saving, so it happens one second after the
            // last move or resize.
            _saveClock.Stop();
            _saveClock.Start();
        };
    }

    void SaveWindow()
    {
        // Nothing is saved before a rectangle is known. Storage errors are swallowed so closing
        // still proceeds.
        if (_testRun || _normal is not RectInt32 r) return;
        try { Settings.Set(WindowKey, $"{r.X},{r.Y},{r.Width},{r.Height},{(_maximized ? 1 : 0)}"); }
        catch (Exception) { }
    }

    /// <summary>이 창의 HWND.</summary>
    public nint Hwnd => WindowNative.GetWindowHandle(this);

    /// <summary>이 창이 맨 앞에 있는지.</summary>
    public bool IsForeground => GetForegroundWindow() == Hwnd;

    /// <summary>목록 WebView2를 읽는 도구. 처음 쓸 때 만든다.</summary>
    public Shell.ListReader Lists => _lists ??= new(ListWeb);
    Shell.ListReader? _lists;

    /// <summary>기사를 띄우는 WebView2.</summary>
    public WebView2 ArticleView => ArticleWeb;

    public Shell.TrayIcon? Tray { get; private set; }

    /// <summary>
    /// _closeAnyway lets OnClosing pass the next close. _closeWhenReady means the user chose to
    /// close after the download finishes.
    /// </summary>
    bool _closeAnyway, _closeWhenReady;
    bool _testRun;
    /// <summary>
    /// Non-null from ShowQuietUpdated until the window is restored, and read by the delayed badge
    /// tick.
    /// </summary>
    string? _quietVersion;
    DispatcherQueueTimer? _badgeLater;

    /// <summary>화면을 처음 띄울 때 열 날짜를 정한다.</summary>
    public void SetOpenDay(string? day)
    {
        _openDay = day;
    }

    public void Go(string tag) => ShowScreen();

    /// <summary>내용 틀의 왼쪽·위 여백을 맞춘다.</summary>
    public void SetRail(double left, double top)
    {
        ContentFrame.Margin = new Thickness(left, top, 0, 0);
    }

    void ShowScreen()
    {
        ContentFrame.Content = null;
        ContentFrame.Visibility = Visibility.Collapsed;
        ScreenWeb.Visibility = Visibility.Visible;
        // The first call creates and starts the screen; later calls only tell the existing one it
        // is visible again.
        if (_screen is null) StartScreen();
        else _screen.Shown();
    }

    async void StartScreen()
    {
        _screen = new Shell.WebScreen(this, ScreenWeb);
        // async void: exceptions are caught here, because nothing awaits this method.
        try { await _screen.StartAsync(_openDay); }
        // WebView2 런타임이 없으면 받을 곳을 알린다.
        catch (Exception ex)
        {
            // Whether the runtime is installed decides the message: a generic failure with the
            // exception text, or a download button.
            if (Shell.WebScreen.RuntimeInstalled())
                CoverFailed("화면을 띄우지 못했습니다",
                    $"JENS를 다시 여십시오. 또 그러면 이 글을 개발 담당에게 보내십시오. ({ex.GetType().Name}: {ex.Message})");
            else
                CoverFailed("화면을 그릴 WebView2 런타임이 이 PC에 없습니다",
                    "아래 단추로 Microsoft 의 WebView2 런타임 설치 파일을 받아 실행한 뒤 JENS를 다시 여십시오. Windows 10·Windows Server 에는 없을 수 있습니다.",
                    ("WebView2 런타임 설치 파일 받기", "https://go.microsoft.com/fwlink/p/?LinkId=2124703"));
        }
    }

    public void ApplyTheme(string theme)
    {
        if (Content is FrameworkElement root)
            root.RequestedTheme = Shell.Theme.Element(theme);

        // Some systems do not support a title-bar theme; those errors are ignored and the content
        // theme still applies.
        try { AppWindow.TitleBar.PreferredTheme = Shell.Theme.Bar(theme); }
        catch (Exception ex) when (ex is COMException or NotSupportedException or NotImplementedException) { }
    }

    public void HideCover()
    {
        if (Cover.Visibility == Visibility.Collapsed) return;
        _coverClock.Stop();
        CoverMark.IsActive = false;
        Cover.Visibility = Visibility.Collapsed;
        // Work that began under the cover gets its busy bar after the same 300 ms delay.
        if (_waiting) _busyDelay.Start();
    }

    /// <summary>화면을 띄우지 못했을 때 까닭과, 있으면 할 일 단추를 덮개에 보인다.</summary>
    void CoverFailed(string what, string how, (string Label, string Url)? action = null)
    {
        _coverClock.Stop();
        CoverMark.IsActive = false;
        CoverText.Text = what;
        CoverNote.Text = how;
        CoverAction.Content = action?.Label;
        CoverAction.Tag = action?.Url;
        // With no action the button is hidden, and Tag is null, so a click does nothing.
        CoverAction.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        Cover.Visibility = Visibility.Visible;
    }

    void CoverAction_Click(object sender, RoutedEventArgs e)
    {
        if (CoverAction.Tag is string url) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    async void OnClosing(AppWindow sender, AppWindowClosingEventArgs e)
    {
        // Closing goes ahead when no download is running, or when a close was already approved.
        if (_closeAnyway || !Shell.Updates.Downloading) return;
        e.Cancel = true;
        // The user already chose to wait; repeated close attempts are cancelled without asking
        // again.
        if (_closeWhenReady) return;

        var ask = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "새 버전을 받는 중입니다",
            Content = $"FENMETOR {Shell.Updates.Version}을(를) {Shell.Updates.Percent}% 받았습니다. 지금 닫으면 다음에 열 때 처음부터 다시 받습니다.",
            PrimaryButtonText = "다 받고 닫기",
            SecondaryButtonText = "그냥 닫기",
            CloseButtonText = "닫지 않기",
            DefaultButton = ContentDialogButton.Primary,
        };
        ContentDialogResult r;
        try { r = await ask.ShowAsync(); }
        catch (Exception) { r = ContentDialogResult.Secondary; }   // 다른 창이 떠 있는 등 이 대화가 열리지 않을 때 창을 닫지 못하게 두지 않는다
        // Primary defers closing to OnUpdateChanged. Secondary sets the flag so the Close call
        // below passes the first check of this handler.
        if (r == ContentDialogResult.Primary) { _closeWhenReady = true; OnUpdateChanged(); }
        else if (r == ContentDialogResult.Secondary) { _closeAnyway = true; Close(); }
    }

    // 창이 최소화돼 있고 화면이 바쁘지 않을 때, 받아 둔 새 버전을 묻지 않고 들이고 다시 연다.
    void TryQuietUpdate()
    {
        bool minimized = AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Minimized;
        // _updateClock runs only after the startup check. The quiet update also needs an
        // auto-update setting, a "ready" phase, a screen that is not busy and a minimized window,
        // and no pending close or test run.
        if (!Shell.Updates.Auto || !_updateClock.IsRunning || _closeWhenReady || _testRun
            || Shell.Updates.Phase != "ready" || (_screen?.Busy ?? false) || !minimized) return;
        // The position is saved and the screen closed before ApplyNow, since the process is about
        // to restart.
        SaveWindow();
        _screen?.Close();
        Shell.Updates.ApplyNow(minimized: true);
    }

    /// <summary>조용히 업데이트했음을 2초 뒤 작업 표시줄 배지와 트레이에 남긴다.</summary>
    public void ShowQuietUpdated(string version)
    {
        _quietVersion = version;
        string text = $"FENMETOR · 새 버전 {version}{Ro(version)} 업데이트했습니다";
        _badgeLater = DispatcherQueue.CreateTimer();
        _badgeLater.Interval = TimeSpan.FromSeconds(2);
        _badgeLater.IsRepeating = false;
        _badgeLater.Tick += (_, _) =>
        {
            // If the window was restored within the 2 seconds, ClearQuietUpdated already nulled
            // the version and no badge is shown.
            if (_quietVersion is null)
                return;
            Shell.TaskbarProgress.Badge(Hwnd, text);
            Tray?.Idle(text);
        };
        _badgeLater.Start();
    }

    void ClearQuietUpdated()
    {
        // Runs once per quiet update: the version is taken and nulled before the badge and tray
        // text are reset.
        string? version = _quietVersion; if (version == null) return;
        _quietVersion = null;
        Shell.TaskbarProgress.Badge(Hwnd, null);
        Tray?.Idle("FENMETOR");
        Shell.Updates.ShowUpdated(version);
    }

    /// <summary>
    /// Chooses the Korean particle from the last character: for a final 0, 3 or 6 it is "으로" ("2.0"
    /// → "2.0으로"), otherwise "로".
    /// </summary>
    static string Ro(string version) => version.Length > 0 && "036".Contains(version[^1]) ? "으로" : "로";

    void OnUpdateChanged()
    {
        // Updates.Changed may fire off the UI thread, so the handler re-posts itself.
        if (!DispatcherQueue.HasThreadAccess)
        { DispatcherQueue.TryEnqueue(OnUpdateChanged); return; }
        TryQuietUpdate();
        // Without a pending "close when ready" choice, only the quiet-update attempt matters.
        if (!_closeWhenReady) return;
        if (Shell.Updates.Downloading)
        {
            _coverClock.Stop();
            CoverMark.IsActive = true;
            CoverText.Text = $"새 버전 {Shell.Updates.Version}을(를) 받는 중… {Shell.Updates.Percent}%";
            CoverNote.Text = "다 받으면 JENS가 닫힙니다. 다음에 열 때 새 버전으로 바뀝니다.";
            CoverAction.Visibility = Visibility.Collapsed;
            Cover.Visibility = Visibility.Visible;
        }
        else
        {
            // The download has ended, so the flag lets OnClosing pass and the window closes.
            _closeAnyway = true;
            Close();
        }
    }

    void ContentFrame_Navigated(object sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        HideCover();
    }

    void OnWaiting(bool waiting)
    {
        if (!DispatcherQueue.HasThreadAccess)
        { DispatcherQueue.TryEnqueue(() => OnWaiting(waiting)); return; }
        _waiting = waiting;
        // Only the delay starts here; ShowBusy decides when it fires.
        if (waiting) _busyDelay.Start();
        else { _busyDelay.Stop(); BusyBar.Visibility = Visibility.Collapsed; }
    }

    void ShowBusy()
    {
        // Stays hidden while the cover is up; HideCover restarts the delay to show it later.
        BusyBar.Visibility = _waiting
            && Cover.Visibility == Visibility.Collapsed
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
