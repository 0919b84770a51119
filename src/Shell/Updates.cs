using System.Text.Json.Nodes;
using Velopack;
using Velopack.Locators;

namespace Fenmetor.Shell;

/// <summary>앱 안의 새 버전 받기와 바꾸기.</summary>
public static class Updates
{
    public const string Site = "https://fenmetor.example/";
    /// <summary>켜질 때 새 버전 검사를 기다리는 시간</summary>
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(8);
    /// <summary>
    /// When the current download started. Used for Took and for "elapsed" in Json.
    /// </summary>
    private static DateTime _started;
    /// <summary>지금 띄워 둔 갱신 관리자 — 바꾸기는 이것으로만 한다</summary>
    private static UpdateManager? _manager;
    /// <summary>이미 받아 둔 파일 — [바꾸기]가 내려받지 않고 그대로 쓴다</summary>
    private static VelopackAsset? _ready;
    /// <summary>바꾼 뒤 다시 열 때 붙이는 최소화 인수</summary>
    public const string MinimizedArg = "--minimized";
    private const string AutoKey = "auto_update";
    private const string QuietKey = "quiet_update_from";
    /// <summary>갱신 검사 주소 — 환경 변수 FENMETOR_UPDATE_FEED가 있으면 그것을 쓴다</summary>
    public static string Feed => Environment.GetEnvironmentVariable("FENMETOR_UPDATE_FEED") is { Length: > 0 } url
        ? url : "https://fenmetor.example/releases";
    /// <summary>받는 중이거나 받아 둔 새 버전</summary>
    public static string? Version { get; private set; }
    /// <summary>0~100, 받은 비율</summary>
    public static int Percent { get; private set; }
    /// <summary>
    /// Phase is the single source of truth. Version and Percent may still hold values from an
    /// earlier download.
    /// </summary>
    public static bool Downloading => Phase is "downloading";
    /// <summary>받는 데 걸린 초. 아직 다 받지 않았으면 null — 그때는 _started에서 센다</summary>
    public static int? Took { get; private set; }
    /// <summary>상태가 바뀔 때</summary>
    public static event Action? Changed;

    /// <summary>켜질 때 새 버전을 찾는다 — 없으면 말 없이 돌아간다; 검사가 늦으면 뒤에서 받는다; 있으면 받아서 바꾸고 다시 연다</summary>
    public static async Task<bool> UpdateOnStartAsync(Action<string, string> show, Action beforeRestart)
    {
        UpdateInfo? update;
        try
        {
            // Kept in _manager; the later check, download and apply calls all use this instance.
            var manager = new UpdateManager(Feed);
            _manager = manager;
            // A run outside a Velopack install never checks. _manager stays set, but
            // CheckLaterAsync and CheckNowAsync test IsInstalled.
            if (!manager.IsInstalled)
            {
                Set("none", "설치하지 않은 개발 빌드라 새 버전을 찾지 않습니다");
                return false;
            }
            Set("checking", "새 버전을 찾는 중…");
            var check  = manager.CheckForUpdatesAsync();
            // Waits at most 8 seconds. A slower check keeps running and is downloaded in the
            // background while the app opens normally.
            if (await Task.WhenAny(check, Task.Delay(StartWait)) != check)
            {
                _ = DownloadLaterAsync(check);
                return false;
            }
            update = await check;
        }
        catch (Exception ex) { Set("failed", "새 버전을 찾지 못했습니다(" + ex.Message + ")"); return false; }
        if (update == null) { Set("none", "최신 버전입니다"); return false; }
        // This download happens while the cover is up, so the app stays covered until it finishes
        // or fails.
        try { await DownloadAsync(update, percent => show($"새 버전 {Version}을 받는 중 {percent}%", "다 받으면 새 버전으로 바꿔 JENS를 다시 엽니다")); }
        catch (Exception ex) { Set("failed", "새 버전을 받지 못했습니다(" + ex.Message + ")"); return false; }
        show("새 버전 " + Version + "으로 바꾸는 중…", "JENS가 닫혔다가 곧 다시 열립니다");
        // beforeRestart runs first so the engine and tray are gone before the apply. Returning
        // true tells OpenAsync to stop opening.
        try { beforeRestart(); _manager.ApplyUpdatesAndRestart(_ready!, RestartArgs()); return true; }
        catch (Exception ex) { Set("failed", "새 버전으로 바꾸지 못했습니다(" + ex.Message + ")"); return false; }
    }

    /// <summary>뒤에서 다시 찾는다 — 받아 둔 것이 없으면 찾아서 받고, 받아 둔 것보다 새 버전이 있으면 그것을 받는다</summary>
    public static async Task CheckLaterAsync()
    {
        var manager = _manager;
        // No manager means startup never checked. During a download, nothing is started twice.
        if (manager == null || !manager.IsInstalled || Downloading) return;
        // With nothing ready, this is a plain check and download. A failure sets "failed".
        if (Phase != "ready") { await DownloadLaterAsync(manager.CheckForUpdatesAsync()); return; }
        try
        {
            var update = await manager.CheckForUpdatesAsync();
            // Only a version newer than the one already downloaded is fetched.
            if (update != null && _ready is { } ready && update.TargetFullRelease.Version > ready.Version)
                await DownloadAsync(update);
        }
        catch (Exception) { if (Downloading && _ready is { } ready) Ready(ready); }
    }

    /// <summary>[업데이트 검사] — 찾아보고 답한다.
    /// 받을 것이 있으면 받기를 시작해 두고 기다리지 않고 답한다</summary>
    public static async Task<JsonObject> CheckNowAsync()
    {
        var manager = _manager;
        if (manager == null || !manager.IsInstalled)
            return Reply(true);
        // 받는 중이거나 찾는 중이면 그대로 둔다
        if (Downloading || Phase is "checking")
            return Reply(false);
        UpdateInfo? update;
        try { update = await manager.CheckForUpdatesAsync(); }
        catch (Exception ex) { return Engine.EngineClient.Fail("update-check", "새 버전을 찾지 못했습니다", ex.Message, "인터넷 연결을 확인하십시오"); }
        if (update == null) { Set("none", "최신 버전입니다"); return Reply(true); }
        // 받아 둔 것이 없거나 받아 둔 것보다 새 버전이 있을 때만 받는다
        if (Phase != "ready" || _ready is not { } readyAsset || update.TargetFullRelease.Version > readyAsset.Version)
            _ = DownloadNowAsync(update);
        return Reply(false);
    }

    /// <summary>[업데이트 검사]가 찾아낸 것을 곧장 받는다 — 실패하면 받아 둔 것이 있으면 받아 둔 표식으로 되돌린다</summary>
    private static async Task DownloadNowAsync(UpdateInfo update)
    {
        try { await DownloadAsync(update); }
        catch (Exception ex)
        {
            if (_ready is { } ready) Ready(ready);
            else Set("failed", "새 버전을 받지 못했습니다(" + ex.Message + ")");
        }
    }

    private static JsonObject Reply(bool latest)
    {
        var reply = Json();
        reply["ok"] = true;
        reply["latest"] = latest;
        return reply;
    }

    private static async Task DownloadLaterAsync(Task<UpdateInfo?> check)
    {
        try
        {
            var update = await check;
            if (update != null) await DownloadAsync(update);
            else Set("none", "최신 버전입니다");
        }
        catch (Exception ex) { Set("failed", "새 버전을 찾지 못했습니다(" + ex.Message + ")"); }
    }

    private static async Task DownloadAsync(UpdateInfo update, Action<int>? progress = null)
    {
        // Version is set before downloading so the cover and Json can name it during progress.
        Version = update.TargetFullRelease.Version.ToString();
        _started = DateTime.Now;
        // Cleared so Ready adds no time part if this download fails and an older asset is
        // restored.
        Took = null;
        Set("downloading", "새 버전 " + Version + "을 받는 중…");
        // Percent and Changed update on every progress report, as well as the caller's own
        // progress action.
        await _manager!.DownloadUpdatesAsync(update, p => { Percent = p; Changed?.Invoke(); progress?.Invoke(p); }, default);
        // A 125-second download shows as "2분 5초 걸림" in Ready.
        Took = (int)(DateTime.Now - _started).TotalSeconds;
        Ready(update.TargetFullRelease);
    }

    /// <summary>
    /// Anything other than "off", including no setting at all, counts as on.
    /// </summary>
    public static bool Auto => Settings.Get(AutoKey) != "off";
    public static void SetAuto(bool on) { Settings.Set(AutoKey, on ? "on" : "off"); Changed?.Invoke(); }

    /// <summary>새 버전으로 바뀐 뒤 처음 열 때 보여 줄 버전</summary>
    public static string? Updated { get; private set; }
    /// <summary>바꾸기 전에 적어 둔 표식을 꺼내 지운다 — 지금 버전이 표식과 다르면 지금 버전을 돌려준다</summary>
    public static string? TakeQuietUpdate()
    {
        // The mark is the version running when a quiet update began. It is cleared at once, so the
        // notice is given at most once.
        if (Settings.Get(QuietKey) is not { Length: > 0 } mark) return null;
        Settings.Set(QuietKey, "");
        // A different current version means the update took effect and is reported. The same
        // version means it did not, and null is returned.
        return mark != AppInfo.Version && AppInfo.Version.Length > 0 ? AppInfo.Version : null;
    }
    public static void ShowUpdated(string version) { Updated = version; Changed?.Invoke(); }

    /// <summary>
    /// Drops the executable path, Velopack's --veloapp arguments and any old minimized flag, then
    /// adds the flag only when asked. ["app.exe","--page","x","--minimized"] with minimized false
    /// becomes ["--page","x"].
    /// </summary>
    private static string[] RestartArgs(bool minimized = false) =>
        [..Environment.GetCommandLineArgs().Skip(1)
            .Where(arg => !arg.StartsWith("--veloapp", StringComparison.OrdinalIgnoreCase) && arg != MinimizedArg),
        ..minimized ? new[] { MinimizedArg } : []];

    private static void Ready(VelopackAsset asset)
    {
        _ready = asset;
        Version = asset.Version.ToString();
        Percent = 100;
        Set("ready", "새 버전 " + Version + "을 받아 두었습니다"
            + (Took is { } s ? $"({s / 60}분 {s % 60}초 걸림)" : "")
            + " · [지금 바꾸기]를 누르거나 다음에 열 때 바뀝니다");
    }

    private static void Set(string phase, string state)
    {
        Phase = phase;
        State = state;
        // Every phase change raises Changed, which reaches both the window and the web screen.
        Changed?.Invoke();
    }

    /// <summary>"none"(검사 전) | "checking" | "downloading" | "failed" | "ready"</summary>
    public static string Phase { get; private set; } = "none";
    /// <summary>상태 문장</summary>
    public static string State { get; private set; } = "새 버전을 아직 찾지 않았습니다";
    /// <summary>상태 JSON: "phase", "version", "percent"(0~100), "text"(상태 문장), "took", "elapsed", "auto", "updated"</summary>
    public static JsonObject Json() => new()
    {
        ["phase"] = Phase, ["version"] = Version, ["percent"] = Percent, ["text"] = State, ["took"] = Took,
        ["elapsed"] = Downloading ? (int)(DateTime.Now - _started).TotalSeconds : null,
        ["auto"] = Auto,
        ["updated"] = Updated,
    };

    /// <summary>[지금 바꾸기] — 엔진과 트레이를 먼저 닫고 새 버전으로 바꾼 뒤 다시 연다</summary>
    public static bool ApplyNow(bool minimized = false)
    {
        // Returns false when no manager exists or nothing has been downloaded yet.
        if (_manager == null || _ready == null) return false;
        App.Engine.Dispose();
        App.Main?.Tray?.Dispose();
        // Only a quiet apply leaves the mark that TakeQuietUpdate reads on the next start.
        if (minimized) Settings.Set(QuietKey, AppInfo.Version);
        _manager.ApplyUpdatesAndRestart(_ready, RestartArgs(minimized));
        return true;
    }
}
