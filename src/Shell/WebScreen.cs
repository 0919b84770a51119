using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenmetor.Engine;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;

namespace Fenmetor.Shell;

// 앱 안의 웹 화면(docs/웹화면_설계.md). WebView2 + 로컬 폴더(web/) 를
// 숨은 이름 app.fenmetor.example 로 매핑한다 — 주소창이 없는 앱 안의 화면.
// 화면이 밖으로 나가는 길은 하나, 웹 메시지 통로(host.* 와 엔진) 이고 화면에 보이는 것은
// 엔진 응답 또는 이 클래스가 직접 만드는 응답뿐이다.
public sealed class WebScreen
{
    private readonly MainWindow _main;
    private readonly WebView2 _web;

    public const string AppHost = "app.fenmetor.example";
    public const string FilesHost = "files.fenmetor.example";     // 자료 폴더의 파일만 내준다
    public const string PagesHost = "pages.fenmetor.example";     // PDF 면을 그림으로 내준다
    private const string Origin = "https://app.fenmetor.example";
    /// <summary>
    /// Always false here, so dev tools and default context menus stay off.
    /// </summary>
    private const bool Debug = false;           // 개발자 도구·기본 메뉴를 켜는 스위치

    // 웹에서 온 요청 id → 엔진 요청 id. 엔진을 거치지 않는 host.* 는 여기에 없다.
    private readonly ConcurrentDictionary<string, string> _engineIds = new();
    // 사용자가 멈추기를 누른 요청들 — 끝 알림이 멈춤을 실패로 말하지 않도록. 엔진 응답이 오면 치운다.
    private readonly HashSet<string> _cancelled = new();

    private CoreWebView2? _core;
    /// <summary>
    /// Null until host.hello. Until then every file request gets 404 and Inside refuses every path.
    /// </summary>
    private string? _data;          // 자료 폴더 — 엔진의 host.hello 에서 배운다
    private string? _scrap;         // 스크랩 저장소 — 엔진의 host.hello 에서 배운다
    public const string RuntimeDownload = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    // 기사 전체 창. 그 창은 자기 CoreWebView2 를 쓴다.
    private bool _articleReady;
    /// <summary>
    /// Set just before our own Navigate. The first NavigationStarting after that clears it.
    /// </summary>
    private bool _articleOpening;      // 내가 부른 원본 주소 이동인가 — 외부 링크와 구분한다

    // Claude 로그인·업데이트 — 그때 여는 창이 앞으로 올 수 있도록 앞 창 권한을 건넨다.
    private const int AsfwAny = -1;
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    public WebScreen(MainWindow main, WebView2 web)
    {
        _main = main;
        _web = web;
    }

    private static string WebFolder =>
        Path.Combine(AppContext.BaseDirectory, "web");

    // WebView2 런타임: 윈도우 11에는 있고 일부 윈도우 10에는 없다. 이 배포는 런타임을 묶지 않는다.
    public static bool RuntimeInstalled()
    {
        // An empty version string or any exception both count as not installed.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (Exception) { return false; }
    }

    // 화면을 띄운다. 실패하면 WebView2 가 알린 원인을 그대로 던진다.
    public async Task StartAsync(string? day)
    {
        // The background is painted before WebView2 exists, so the first frame has the theme
        // colour.
        PaintBackground();
        Exception? failed = null;
        // WebView2 reports a failed start in this event. Only the first exception is kept.
        _web.CoreWebView2Initialized += (_, e) => failed ??= e.Exception;
        await _web.EnsureCoreWebView2Async();
        // Rethrows WebView2's own reason when known, so StartScreen can show it on the cover.
        if (_web.CoreWebView2 is not { } core) throw failed ?? new InvalidOperationException("WebView2 가 준비되지 않았습니다");
        _core = core;
        core.Profile.PreferredColorScheme = Theme.Web(Theme.Current);

        core.Settings.AreDevToolsEnabled = Debug;
        core.Settings.AreDefaultContextMenusEnabled = Debug;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;

        // The web folder is reachable only under AppHost, with cross-origin reads denied.
        core.SetVirtualHostNameToFolderMapping(AppHost, WebFolder, CoreWebView2HostResourceAccessKind.DenyCors);

        core.NavigationStarting += (_, e) =>        // 앱 화면 바깥으로는 보내지 않는다 — 밖의 주소는 기본 브라우저로
        {
            // The prefix includes "/", so a host that merely begins with the app name does not
            // pass.
            if (!e.Uri.StartsWith(Origin + "/", StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; OpenOutside(e.Uri); }
        };
        // Every new-window request is handled by us. OpenOutside drops anything that is not a web
        // address.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenOutside(e.Uri); };      // target=_blank 따위
        core.FrameNavigationStarting += (_, e) =>                                            // 화면 안 iframe — 앱 이름 밖의
        {                                                                                    //                 웹 주소는 기본 브라우저로
            // Frames may load app subdomains and non-web schemes. Other web addresses open in the
            // default browser.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
                && !u.Host.EndsWith(".fenmetor.example", StringComparison.OrdinalIgnoreCase))
            { e.Cancel = true; OpenOutside(e.Uri); }
        };

        core.WebMessageReceived += OnMessage;
        core.AddWebResourceRequestedFilter("https://" + FilesHost + "/*", CoreWebView2WebResourceContext.All);
        core.AddWebResourceRequestedFilter("https://" + PagesHost + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnResourceRequested;   // 자료 파일·PDF 면 그림
        // These three subscriptions are undone in Close.
        App.Engine.Changed += Post;
        App.Engine.Exited += OnEngineExited;               // 종료되면 화면에 알린다
        Updates.Changed += OnUpdate;                       // 새 버전 상태가 바뀌면 화면에 알린다

        // The cover is lifted after every completed navigation, whether it succeeded or failed.
        core.NavigationCompleted += (_, __) => _main.HideCover();

        var args = new List<string>();
        // Example: day "X" with --auto-make gives "/today.html?day=X&auto=make".
        if (day is not null) args.Add("day=" + Uri.EscapeDataString(day));
        if (Environment.GetCommandLineArgs().Contains("--auto-make")) args.Add("auto=make");                  // 매일 자동 판 만들기
        if (Environment.GetCommandLineArgs().Contains("--check-days")) args.Add("check=days");
        if (Environment.GetCommandLineArgs().Contains("--auto-newrun")) args.Add("auto=newrun");
        // 시작할 때 디스크 캐시를 비운다 — 새 버전의 웹 파일이 옛 캐시에 가리지 않도록.
        try { await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache); }
        catch (Exception) { }              // 비우기에 실패해도 화면은 띄운다
        core.Navigate(Origin + "/today.html" + (args.Count > 0 ? "?" + string.Join("&", args) : ""));
    }

    // 창을 닫는다 — 이벤트 연결을 끊고 핸들을 비운다. 남은 웹 요청 응답은 보내지 않는다.
    public void Close()
    {
        App.Engine.Changed -= Post;
        App.Engine.Exited -= OnEngineExited;
        Updates.Changed -= OnUpdate;
        // With _core null, Deliver does nothing, so any reply finishing after this is dropped.
        _core = null;
    }

    // 엔진이 종료됐다. 은밀한 재시작을 하지 않고 화면에 알린다.
    private void OnEngineExited(string e) => Post(new JsonObject { ["event"] = "host.engine", ["state"] = "stopped" });

    // 새 버전 상태 — 엔진 이벤트가 아니라 호스트 자체의 상태라서 여기서 직접 보낸다.
    private void OnUpdate()
    {
        var m = Updates.Json();
        m["event"] = "host.update";
        Post(m);
    }

    // 화면 보임
    public void Shown() => Post(new JsonObject { ["event"] = "host.window", ["state"] = "shown" });

    // PDF 보기를 화면에 부탁한다.
    public void ShowPdf() => Post(new JsonObject { ["event"] = "host.show_pdf" });

    // 활성화
    public void Activated() => Post(new JsonObject { ["event"] = "host.window", ["state"] = "active" });

    // 엔진 방송·상태를 화면으로 — JSON 한 줄로 보낸다.
    private void Post(JsonObject message) => Send(message.ToJsonString());

    private void Send(string json)
    {
        // CoreWebView2 is used only on its UI thread. Engine callbacks are queued onto it.
        if (_main.DispatcherQueue.HasThreadAccess) Deliver(json);
        else _main.DispatcherQueue.TryEnqueue(() => Deliver(json));
    }

    private void Deliver(string json)
    {
        // 화면이 이미 닫혔거나(COM 오류) 창이 없어진 뒤의 보냄(개체 지워짐)은 그만둔다.
        try { _core?.PostWebMessageAsString(json); }
        catch (Exception e) when (e is COMException or ObjectDisposedException or InvalidOperationException) { }
    }

    // 들어온 요청: host.* 는 호스트가 처리하고 그 밖은 엔진에 보낸다. 모든 응답은 화면에
    // 보이는 곳으로만 간다 — 오류도 응답으로 돌려준다.
    private async void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // 앱 화면이 보낸 요청만 — 다른 곳에서 온 것은 보지 않는다.
        if (!e.Source.StartsWith(Origin + "/", StringComparison.OrdinalIgnoreCase)) return;

        JsonObject? r;
        try
        {
            string text;
            // A message posted as an object rather than a string throws here and is read as JSON
            // text instead.
            try { text = e.TryGetWebMessageAsString(); }
            catch (ArgumentException)                       // 문자열이 아닌 메시지 — WebMessageAsJson 으로 읽는다
            { text = e.WebMessageAsJson; }
            r = JsonNode.Parse(text) as JsonObject;
        }
        catch { return; }
        // Valid JSON that is not an object, e.g. an array, is dropped as well.
        if (r is null) return;

        // Missing id becomes "". A missing op becomes "" and goes to the engine.
        string id = r["id"]?.ToString() ?? "";
        string op = r["op"]?.ToString() ?? "";
        // Removing id and op leaves only the arguments for the host op or the engine.
        r.Remove("id"); r.Remove("op");

        JsonObject result;
        try
        {
            result = op.StartsWith("host.", StringComparison.Ordinal)
                ? await HostAsync(id, op, r)
                : await EngineAsync(id, op, r);
        }
        catch (Exception ex)
        {
            result = EngineClient.Fail("host", op + " 중 앱에서 오류가 났습니다",
                "앱이 예상하지 못한 오류입니다", "앱을 닫았다가 다시 여십시오");
            // The detail is cut to 300 characters of the exception text.
            result["error"]!["detail"] = ex.ToString()[..Math.Min(300, ex.ToString().Length)];
        }

        // Every reply, including errors, carries the screen's own request id.
        result["id"] = id;
        Post(result);
    }

    // 엔진에 걸린 요청이 있는 동안만 참이다.
    public bool Busy => !_engineIds.IsEmpty;

    // 웹 요청을 엔진으로 보낸다. 진행 줄은 이 요청 id 를 붙여 화면에 흘려 보낸다.
    //
    // cancel 은 화면이 아는 요청 id 를 대상으로 오므로 엔진 요청 id 로 바꿔 보낸다.
    private async Task<JsonObject> EngineAsync(string id, string op, JsonObject args)
    {
        await App.EnsureEngineAsync();

        if (op == "cancel" && args["target"]?.ToString() is { } target)
        {
            // Recorded before forwarding, so MakeEnded for the cancelled make reports it as
            // stopped rather than failed.
            lock (_cancelled) _cancelled.Add(target);
            // The screen knows only its own id. An id not yet in _engineIds, or already answered,
            // is sent unchanged.
            if (_engineIds.TryGetValue(target, out var engineTarget)) args["target"] = engineTarget;
        }

        bool make = op == "make";
        if (make) MakeStarted();

        // Claude 로그인·업데이트 — 엔진은 창 권한이 없어 호스트가 건넨다.
        if (op == "claude" && args["do"]?.ToString() is "login" or "update")
            AllowSetForegroundWindow(AsfwAny);

        // The progress line is serialised before queuing, and its id is replaced with the screen's
        // id so the screen can match it.
        var (engineId, task) = App.Engine.Start(op, args, m =>
        {
            // 진행 — 엔진 방송 줄을 이 요청 id 로 실어 보낸다.
            var progress = m["progress"] as JsonObject;
            m["id"] = id;
            string json = m.ToJsonString();
            _main.DispatcherQueue.TryEnqueue(() =>
            {
                if (make && progress is not null) MakeProgress(progress);
                Deliver(json);
            });
        });
        // Busy becomes true from here until the engine's answer.
        _engineIds[id] = engineId;

        var result = await task;
        _engineIds.TryRemove(id, out _);
        if (make) MakeEnded(id, args["day"]?.ToString(), result);
        return result;
    }

    // 만들기 동안 작업 표시줄·트레이 — 단계 번호와 단계 안 진도로 비율을 말한다.
    private void MakeStarted()
    {
        TaskbarProgress.Set(_main.Hwnd, TaskbarProgress.State.Indeterminate, 0);
        _main.Tray?.Spin("FENMETOR · 만들 준비를 하는 중");
    }

    private void MakeProgress(JsonObject p)
    {
        int index = (int?)p["index"] ?? 1;
        int steps = Math.Max(1, (int?)p["steps"] ?? 1);
        int done = (int?)p["done"] ?? 0, total = (int?)p["total"] ?? 0;
        // Overall fraction from step index and in-step progress. Step 2 of 4 with 30 of 60 done
        // gives (1 + 0.5) / 4 = 0.375. Without totals, half a step is assumed.
        double fraction = (index - 1 + (total > 0 ? (double)done / total : 0.5)) / steps;
        TaskbarProgress.Set(_main.Hwnd, TaskbarProgress.State.Normal, fraction);
        _main.Tray?.Fill(fraction, $"FENMETOR · 만드는 중 {Math.Round(fraction * 100)}% · {p["label"]}");
    }

    // 끝 — 표시를 치우고, 창이 뒤에 있으면 결과를 알림으로 말한다.
    private async void MakeEnded(string id, string? day, JsonObject result)
    {
        bool cancelled;
        // Remove both reports and clears the cancel, so the set does not grow.
        lock (_cancelled) cancelled = _cancelled.Remove(id);

        // A missing exit code counts as 2, the failure code.
        int exit = (int?)result["exit"] ?? 2;
        JsonObject? stopped = result["result"]?["stopped"] as JsonObject;
        bool madeEdition = result["made"] != null;
        // Counts as dropped when not cancelled, with no stop report and no edition made, and
        // either not ok or exit 2.
        bool drop = !cancelled && stopped == null && !madeEdition && (result["ok"]?.GetValue<bool>() != true || exit == 2);

        // 판은 만들어졌지만 끝 코드가 실패다 — PDF 단계에서 멈췄다.
        bool fail = !cancelled && madeEdition && exit == 2;
        // The value 1 matters only for Error. None clears the progress.
        TaskbarProgress.Set(_main.Hwnd, drop || fail ? TaskbarProgress.State.Error : TaskbarProgress.State.None, 1);
        _main.Tray?.Idle(cancelled ? "FENMETOR · 만들기를 멈췄습니다"
            : stopped is not null ? $"FENMETOR · {stopped["무엇이"]}"
            : drop ? "FENMETOR · 만들기가 끝까지 가지 못했습니다"
            : fail ? "FENMETOR · PDF: 실패"
            : "FENMETOR · PDF가 준비됐습니다");

        // Notifications go out only for makes the user did not cancel, and only while the window
        // is behind others.
        if (!cancelled && !_main.IsForeground)
        {
            if (stopped is not null) Notify.Show($"FENMETOR · {stopped["무엇이"]}", $"{stopped["왜"]}. {stopped["어떻게"]}.");
            else if (drop) Notify.Show("FENMETOR · 만들기가 끝까지 가지 못했습니다", "앱을 열어 생긴 문제를 확인하십시오.");
            else
            {
                // 건수는 만들기 결과가 아니라 만들어진 판에서 센다.
                var made = day == null ? null : await App.Engine.RequestAsync("day", new JsonObject { ["day"] = day }, null, true);
                if (fail)
                {
                    var why = (made?["status"]?["why"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
                    Notify.Show("FENMETOR · " + (why?["무엇이"]?.ToString() ?? "PDF: 실패"),
                        why == null ? "앱을 열어 상태 보고를 확인하십시오." : $"{why["왜"]}. {why["어떻게"]}.");
                    return;
                }
                var articles = made?["articles"] as JsonArray ?? new JsonArray();
                var stories = made?["stories"] as JsonArray ?? new JsonArray();
                // An item needs attention when it has at least one reason and no human verdict
                // yet.
                int attention = articles.OfType<JsonObject>().Concat(stories.OfType<JsonObject>())
                    .Count(i => (i["reasons"] as JsonArray)?.Count > 0 && i["human"] == null);
                Notify.Show("FENMETOR · PDF가 준비됐습니다",
                    made?["ok"]?.GetValue<bool>() == true
                        ? (attention > 0 ? $"확인할 것 {attention}건 · 앱을 열어 판정하십시오" : "확인할 것 없음 · PDF를 엽니다")
                        : "앱을 열어 확인하십시오.");
                // The PDF opens by itself only when the day read succeeded and nothing needs
                // checking.
                if (made?["ok"]?.GetValue<bool>() == true && attention == 0) ShowPdf();
            }
        }
    }

    // host.* — 엔진을 거치지 않는 호스트 안의 기능
    private async Task<JsonObject> HostAsync(string id, string op, JsonObject args)
    {
        return op switch
        {
            "host.hello" => await HelloAsync(),
            "host.open" => Open(args["path"]?.ToString(), false),
            "host.reveal" => Open(args["path"]?.ToString(), true),
            "host.stat" => Stat(args["paths"] as JsonArray),
            "host.read_lists" => await ReadListsAsync(id, args["day"]?.ToString() ?? ""),
            "host.day" => Done(() => _main.SetOpenDay(args["day"]?.ToString())),               // 연 면을 외운다
            "host.go" => Done(() => _main.Go(args["page"]?.ToString() ?? "")),                 // 다른 면으로
            "host.rail" => Done(() => _main.SetRail(args["left"]?.GetValue<double>() ?? 0, args["top"]?.GetValue<double>() ?? 0)),
            "host.info" => Info(),                                                             // 소개 면
            "host.pick_home" => await PickHomeAsync(),                                         // 설정 — 자료 폴더 다시 고르기
            "host.update" => UpdateState(),                                                    // 새 버전 상태
            "host.article" => await ArticleAsync(args["url"]?.ToString(), args["rect"] as JsonObject),  // 기사 전체 창
            "host.article_rect" => Done(() => PlaceArticle(args["rect"] as JsonObject)),       // 창 크기에 맞춘다
            "host.theme" => SetTheme(args["theme"]?.ToString()),                               // 앱 화면 밝기
            "host.flow" => Flow(),                                                             // 화면 처리 흐름 보기
            "host.licenses" => Licenses(args["path"]?.ToString()),                             // 포함된 라이선스
            "host.update_apply" => Updates.ApplyNow(false) ? new JsonObject { ["ok"] = true }
                : EngineClient.Fail("no-update", "받아 둔 새 버전이 없습니다", Updates.State, "JENS를 닫았다가 다시 여십시오"),
            "host.update_check" => await Updates.CheckNowAsync(),                              // 설정 — 수동 확인
            "host.auto_update" => Done(() => Updates.SetAuto(args["on"]?.GetValue<bool>() ?? true)),  // 설정 — 자동 확인
            _ => EngineClient.Fail("unknown-op", "모르는 요청: " + op, "", "docs/웹화면_설계.md 3장의 host.* 목록을 보십시오"),
        };
    }

    // host.hello — 엔진 인사말에 앱 쪽 정보를 얹는다. 자료 폴더·스크랩 저장소는 여기서 처음 배운다.
    private async Task<JsonObject> HelloAsync()
    {
        bool started = await App.EnsureEngineAsync();
        // Cloned so the fields read below never change the engine's stored hello.
        JsonObject engine = started && App.Engine.Hello is { } hello
            ? hello.DeepClone().AsObject()
            : EngineClient.Fail("engine-start", App.Engine.StartError ?? "엔진을 띄우지 못했습니다", "", "");
        // Learned once. Later hellos do not move the data or scrap folders.
        if (started && _data == null && engine["data"]?.ToString() is { Length: > 0 } data)
            _data = Path.GetFullPath(data);
        if (started && _scrap == null && engine["scrap"]?.ToString() is { Length: > 0 } scrap)
            _scrap = Path.GetFullPath(scrap);
        return new JsonObject
        {
            ["ok"] = true,
            ["mode"] = "app",
            ["app"] = AppInfo.Short,
            ["site"] = "https://vendor.example/fenmetor/",
            ["files"] = "https://" + FilesHost + "/",
            ["pages"] = "https://" + PagesHost + "/",
            ["data"] = _data,
            ["engine"] = engine,
            ["theme"] = Theme.Current,
            ["dev"] = false,
        };
    }

    // host.article — 기사 전체 창을 주소로 연다. WebView2 는 첫 열기에 만든다.
    // 주소가 비면 창을 걷는다.
    private async Task<JsonObject> ArticleAsync(string? url, JsonObject? rect)
    {
        // An empty url hides the article view and succeeds.
        if (string.IsNullOrEmpty(url)) { HideArticle(); return new JsonObject { ["ok"] = true }; }
        if (!IsWeb(url)) return EngineClient.Fail("bad-url", "기사 주소가 틀렸습니다", url,
            "[원문 열기]로 기본 브라우저에서 보십시오");

        var view = _main.ArticleView;
        // The article view is configured only once; later calls reuse it.
        if (!_articleReady)
        {
            await view.EnsureCoreWebView2Async();
            if (view.CoreWebView2 is not { } core) throw new InvalidOperationException("기사 WebView2 가 준비되지 않았습니다");

            core.Settings.AreDevToolsEnabled = Debug;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;

            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;                       // 띄우는 창은 만들지 않는다
                if (e.IsUserInitiated) OpenOutside(e.Uri);
            };
            core.NavigationStarting += (_, e) =>
            {
                // Non-web addresses are cancelled. Our own navigation and its redirects pass. User
                // clicks open in the default browser. Other script navigations stay in the view.
                if (e.Uri == "about:blank") return;     // 창을 걷을 때 비우는 면
                if (!IsWeb(e.Uri)) { e.Cancel = true; return; }
                if (_articleOpening || e.IsRedirected) { _articleOpening = false; return; }
                if (e.IsUserInitiated) { e.Cancel = true; OpenOutside(e.Uri); }
            };
            _articleReady = true;
        }

        PlaceArticle(rect);
        _articleOpening = true;
        view.CoreWebView2.Navigate(url);
        return new JsonObject { ["ok"] = true };
    }

    private static bool IsWeb(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    // 기사 전체 창을 화면이 알려 준 칸에 맞춘다. 너무 작으면 숨긴다.
    private void PlaceArticle(JsonObject? rect)
    {
        static double V(JsonObject? o, string k) =>
            o?[k] is JsonValue v && v.TryGetValue(out double d) ? d : 0;

        var view = _main.ArticleView;
        double x = V(rect, "x"), y = V(rect, "y"), w = V(rect, "w"), h = V(rect, "h");
        // Hidden when not yet created, or when either side is under 40 px.
        if (!_articleReady || w < 40 || h < 40) { view.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; return; }
        view.Margin = new Microsoft.UI.Xaml.Thickness(x, y, 0, 0);
        view.Width = w;              // 크기는 절대값으로 준다
        view.Height = h;
        view.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    // 기사 전체 창을 걷는다 — 숨기고 빈 면으로 비운다
    public void HideArticle()
    {
        var view = _main.ArticleView;
        view.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // Navigating to a blank page unloads the article, not just the view.
        if (_articleReady) view.CoreWebView2?.Navigate("about:blank");
    }

    private static JsonObject Done(Action act) { act(); return new JsonObject { ["ok"] = true }; }

    // 소개 면 — 빌드 날짜·엔진 설정·트레이·설치본 여부
    private static JsonObject Info() => new()
    {
        ["ok"] = true,
        ["built"] = AppInfo.BuiltAt.ToString("M'/'d HH:mm"),
        ["engine_config"] = EngineConfig.Find()?.Source ?? EngineConfig.UserFile + "(없음)",
        ["tray"] = TrayIcon.Current?.Added == true,
        ["bundled"] = EngineConfig.IsBundled,
    };

    // 화면 처리 흐름 보기 — 앱 폴더의 flow.html 을 읽어 준다
    private static JsonObject Flow()
    {
        var candidates = new[] { Path.Combine(AppContext.BaseDirectory, "flow.html") };
        foreach (var path in candidates)
        {
            try { return new JsonObject { ["ok"] = true, ["html"] = File.ReadAllText(path) }; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // The error names the last candidate path.
        return EngineClient.Fail("no-flow", "처리 흐름 파일이 없습니다", candidates[^1], "JENS를 다시 설치하십시오");
    }

    // 앱에 딸린 licenses 폴더의 라이선스를 읽는다. 폴더 밖을 가리키는 경로는 거절한다.
    private static JsonObject Licenses(string? path)
    {
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "licenses"));
        // An empty path means README.txt. "/" is mapped to the platform separator before
        // resolving.
        var full = Path.GetFullPath(Path.Combine(root, string.IsNullOrWhiteSpace(path) ? "README.txt"
            : path.Replace('/', Path.DirectorySeparatorChar)));
        // The resolved path must be strictly below the root. "../x" and the root itself both fail.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return EngineClient.Fail("bad-path", "라이선스 폴더 밖의 파일입니다", path ?? "", "");
        try
        {
            // A directory returns every file below it as a "/"-separated relative path, sorted
            // ordinally.
            if (Directory.Exists(full))
                return new JsonObject { ["ok"] = true, ["files"] = new JsonArray(Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/')).Order(StringComparer.Ordinal).Select(f => (JsonNode)f).ToArray()) };
            return new JsonObject { ["ok"] = true, ["text"] = File.ReadAllText(full) };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return EngineClient.Fail("no-licenses", "라이선스 파일을 읽지 못했습니다", full, "JENS를 다시 설치하십시오"); }
    }

    // 지금 새 버전 상태(Velopack)
    private static JsonObject UpdateState()
    {
        var m = Updates.Json();
        m["ok"] = true;
        return m;
    }

    // 화면 밝기 — 설정에 적고, 창과 웹 화면에 같이 입힌다
    private JsonObject SetTheme(string? theme)
    {
        // Only names in Theme.Names are accepted. Null or unknown names change nothing.
        if (theme is null || !Theme.Names.Contains(theme))
            return EngineClient.Fail("bad-theme", "화면 밝기를 알 수 없습니다", theme ?? "", "다크·라이트 가운데 선택하십시오");
        Settings.Set("theme", theme);
        _main.ApplyTheme(theme);
        if (_core is { } c) c.Profile.PreferredColorScheme = Theme.Web(theme);
        PaintBackground();
        return new JsonObject { ["ok"] = true, ["theme"] = theme };
    }

    // 웹 화면이 그려지기 전의 배경 — 어두운 테마에서 하얗게 번쩍이지 않도록
    private void PaintBackground()
    {
        bool dark = (_main.Content as Microsoft.UI.Xaml.FrameworkElement)?.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark;
        // Near-black for dark themes, near-white otherwise, matching the theme until the page
        // paints.
        _web.DefaultBackgroundColor = dark ? Windows.UI.Color.FromArgb(255, 32, 32, 32)
                                         : Windows.UI.Color.FromArgb(255, 243, 243, 243);
    }

    // 기사 목록 읽기 — 엔진이 알려 준 빈틈 가운데 둘러볼 주소가 있는 매체마다 목록 쪽을 차례로 읽어
    // 엔진에 넘긴다. 열지 못한 매체는 빈틈으로 남고, 그때까지 읽은 쪽의 것은 판에 남는다.
    private async Task<JsonObject> ReadListsAsync(string id, string day)
    {
        // 진행 줄 — 이 요청 id 로 화면에 보낸다
        var note = new Action<JsonObject>(m =>
        {
            m["id"] = id;
            m["event"] = "progress";
            Post(m);
        });

        var gaps = await App.Engine.RequestAsync("gaps", new JsonObject { ["day"] = day }, null, true);
        if (gaps["ok"]?.GetValue<bool>() != true)
            return gaps;
        // Only gaps that carry a browse address are read. The others stay gaps.
        var targets = (gaps["gaps"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(g => g["browse"] != null).ToList();

        var results = new JsonArray();
        var problems = new JsonArray();
        // The taskbar and tray show progress only when there is something to read. The finally
        // block undoes it.
        if (targets.Count > 0)
        {
            TaskbarProgress.Set(_main.Hwnd, TaskbarProgress.State.Indeterminate, 0);
            _main.Tray?.Spin("FENMETOR · 기사 목록을 읽는 중");
        }
        try
        {
            for (int n = 0; n < targets.Count; n++)
            {
                var target = targets[n];
                string name = target["name"]?.ToString() ?? "";
                string outlet = target["outlet"]?.ToString() ?? "";
                string? url = target["browse"]?.ToString();     // 읽을 목록 쪽 — 다음 쪽은 엔진이 알려 준다
                int first = (int?)target["first_page"] ?? 1;
                int page = first;
                int found = 0;
                // At most 70 pages per outlet. Reading also stops when the engine returns no next
                // address.
                while (url is not null && page < first + 70)
                {
                    note(new JsonObject { ["read"] = new JsonObject { ["name"] = name, ["page"] = page, ["index"] = n + 1, ["count"] = targets.Count } });
                    string html;
                    try { html = await _main.Lists.ReadAsync(url); }
                    catch (Exception e)
                    {
                        note(new JsonObject { ["line"] = $"{name} {page}쪽을 열지 못함: {e.Message}" });
                        problems.Add($"{name} 기사 목록 {page}쪽을 열지 못했습니다. {e.Message}. 이 매체는 빈틈으로 남습니다. 인터넷 연결을 확인하고 [새 판 만들기]를 누르십시오.");
                        // A failed page ends this outlet only. The pages already read stay, and
                        // the next outlet continues.
                        break;
                    }
                    // 읽은 쪽을 엔진에 넘겨 기사를 뽑게 한다
                    var read = await App.Engine.RequestAsync("listing", new JsonObject
                    {
                        ["day"] = day, ["outlet"] = outlet, ["page"] = page, ["html"] = html,
                    }, null, true);
                    var r = read["result"] as JsonObject;
                    if (read["ok"]?.GetValue<bool>() != true || r is null || r["error"] is not null)
                    {
                        string why = r?["error"]?.ToString() ?? EngineClient.ErrorText(read);
                        note(new JsonObject { ["line"] = $"{name} {page}쪽: {why}" });
                        problems.Add($"{name} {page}쪽을 엔진이 읽지 못했습니다. {why}");
                        break;
                    }
                    found += (int?)r["new"] ?? 0;
                    note(new JsonObject { ["line"] = $"{name} {page}쪽: 기사 {r["found"]} · 새 기사 {r["new"]} · 가장 이른 {r["oldest"]}"
                        + ((bool?)r["capped"] == true ? " · 쪽 상한에 닿아 멈춤(범위 시작까지는 못 읽음)" : "") });
                    // An empty or missing "next" ends this outlet.
                    url = r["next"]?.ToString() is { Length: > 0 } next ? next : null;
                    page++;
                }
                note(new JsonObject { ["line"] = $"→ {name} 새 기사 {found}건" });
                // page - first is the number of pages that were handed to the engine.
                results.Add(new JsonObject { ["name"] = name, ["text"] = $"새 기사 {found}건 · {page - first}쪽 읽음" });
            }
        }
        finally
        {
            if (targets.Count > 0)
            {
                TaskbarProgress.Set(_main.Hwnd, TaskbarProgress.State.None, 0);
                _main.Tray?.Idle("FENMETOR");
            }
        }
        return new JsonObject { ["ok"] = true, ["count"] = targets.Count, ["results"] = results, ["problems"] = problems };
    }

    // 자료 파일·PDF 면 그림 — 숨은 이름으로 나가는 길. 자료 폴더(_data) 아래의 파일만, 그리고
    // 자료 폴더·스크랩 저장소 안에 있는 것만 내준다. files.* 는 파일 그대로, pages.* 는 PDF 의
    // 한 면을 PNG 로 그려 내준다.
    private async void OnResourceRequested(CoreWebView2? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The async handler needs a deferral. The finally block completes it on every path.
        var deferral = e.GetDeferral();
        try
        {
            var uri = new Uri(e.Request.Uri);
            string rel = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')).Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath folds ".." segments before the Inside check. Before host.hello the path
            // is "" and the request gets 404.
            string path = _data == null ? "" : Path.GetFullPath(Path.Combine(_data, rel));
            if (!Inside(path) || !File.Exists(path))
            {
                e.Response = sender?.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            // no-store because files change when an edition is remade. The allow-origin header
            // lets the app page fetch them.
            const string headers = "Cache-Control: no-store\r\nAccess-Control-Allow-Origin: " + Origin;
            if (uri.Host.Equals(FilesHost, StringComparison.OrdinalIgnoreCase))
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                var stream = await file.OpenReadAsync();
                e.Response = sender?.Environment.CreateWebResourceResponse(stream, 200, "OK",
                    "Content-Type: " + Types.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream") + "\r\n" + headers);
            }
            else
            {
                // PDF 면 — WinRT PdfDocument 로 한 면을 PNG 한 장으로 그린다
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                // The page number is at least 1. Width defaults to 1200 and is clamped to
                // 100..4000, so "width=50" renders at 100.
                int pageNo = Math.Max(1, int.TryParse(query["page"], out var p) ? p : 1);
                int maxWidth = Math.Clamp(int.TryParse(query["width"], out var w) ? w : 1200, 100, 4000);
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
                // A page number past the end gets 404, not an error.
                if (pageNo > (long)doc.PageCount)
                {
                    e.Response = sender?.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                    return;
                }
                // Pages are zero-based in PdfDocument.
                using var page = doc.GetPage((uint)(pageNo - 1));
                var output = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(output, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = (uint)maxWidth });
                // Rewind so the response is read from the start of the PNG.
                output.Seek(0);
                e.Response = sender?.Environment.CreateWebResourceResponse(output, 200, "OK",
                    "Content-Type: image/png\r\n" + headers);
            }
        }
        catch (Exception)
        {
            // Any other failure, such as an unreadable PDF or a bad URI, answers 500.
            e.Response = sender?.Environment.CreateWebResourceResponse(null, 500, "Error", "");
        }
        finally
        {
            deferral.Complete();
        }
    }

    // 확장자별 Content-Type
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png",
        [".txt"] = "text/plain; charset=utf-8", [".json"] = "application/json; charset=utf-8",
        [".csv"] = "text/csv; charset=utf-8", [".pdf"] = "application/pdf",
    };

    private static void OpenOutside(string uri)
    {
        // Only web addresses outside the app hosts open. Anything else is dropped silently.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            && !u.Host.EndsWith(".fenmetor.example", StringComparison.OrdinalIgnoreCase))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
    }

    // 폴더 고르기 창 — 설치본에서만 자료 폴더를 바꾼다. 고른 폴더는 설정 "home" 에 적는다.
    private async Task<JsonObject> PickHomeAsync()
    {
        // Dev builds refuse; App only reads the saved home when bundled.
        if (!EngineConfig.IsBundled)
            return EngineClient.Fail("dev-home", "개발판은 자료 폴더를 바꾸지 않습니다", "바탕화면 'FENMETOR 개발판' 바로가기의 자료 폴더를 씁니다",
                "설치본의 설정 › 자료 폴더 [바꾸기]로 바꿉니다");

        var picker = new Windows.Storage.Pickers.FolderPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
            FileTypeFilter = { "*" }
        };
        // A desktop app must tie the picker to its window handle before showing it.
        InitializeWithWindow.Initialize(picker, _main.Hwnd);
        var folder = await picker.PickSingleFolderAsync();
        // Closing the picker without choosing still succeeds, with no path.
        if (folder is null) return new JsonObject { ["ok"] = true };   // 고르지 않고 닫았다

        // Only saved here. App reads "home" at the next start, and only when no home is set
        // otherwise.
        Settings.Set("home", folder.Path);
        return new JsonObject { ["ok"] = true, ["path"] = folder.Path };
    }

    // 자료 폴더나 스크랩 저장소 안의 경로인가
    private bool Inside(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // The trailing separator is trimmed and re-added, so "D:\data" does not match
            // "D:\data2\x", and the folder itself is not inside.
            return new[] { _data, _scrap }.Any(folder => folder != null
                && full.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
        catch (ArgumentException) { return false; }
    }

    private JsonObject Open(string? path, bool reveal)
    {
        if (string.IsNullOrEmpty(path)) return NoFile(path);
        if (!Inside(path))
            return EngineClient.Fail("outside", "자료 폴더 밖의 파일은 열지 않습니다", path, "");

        var full = Path.GetFullPath(path);
        if (reveal)
        {
            if (File.Exists(full))
            {
                // An existing file is selected in Explorer. Otherwise its parent folder is opened
                // instead.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + full + "\"");
                return new JsonObject { ["ok"] = true };
            }
            full = Path.GetDirectoryName(full) ?? "";
        }
        if (!File.Exists(full) && !Directory.Exists(full)) return NoFile(path);

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(full) { UseShellExecute = true });
        return new JsonObject { ["ok"] = true };
    }

    private static JsonObject NoFile(string? path) =>
        EngineClient.Fail("no-file", "파일이 없습니다", path ?? "", "다시 만들면 생깁니다");

    private JsonObject Stat(JsonArray? paths)
    {
        var stats = new JsonArray();
        foreach (var p in paths ?? new JsonArray())
        {
            string path = p?.ToString() ?? "";
            // Empty paths and paths outside the data folders are reported exactly like missing
            // files.
            var info = path.Length > 0 && Inside(path) ? new FileInfo(path) : null;
            stats.Add(info is { Exists: true }
                ? new JsonObject { ["path"] = path, ["exists"] = true, ["size"] = info.Length, ["mtime"] = info.LastWriteTime.ToString("s") }
                : new JsonObject { ["path"] = path, ["exists"] = false });
        }
        return new JsonObject { ["ok"] = true, ["stats"] = stats };
    }
}
