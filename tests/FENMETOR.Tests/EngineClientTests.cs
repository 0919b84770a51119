/*
 * Checks the client that runs the Python engine as a child process and trades one JSON line per
 * message with it. Each test gets a fresh Folders, which points the settings folders and engine
 * variables under a temporary root and restores them on dispose. Most tests start the jejuscrap
 * package from the checkout's stubs folder through an engine.json named by FENMETOR_ENGINE_JSON.
 * The rest run a few lines of Python given to python -c, to act out a refused hello, an engine
 * that exits, or replies mixed with events.
 */
using System.Text.Json.Nodes;
using Fenmetor.Engine;
using Xunit;

namespace Fenmetor.Tests;

public class EngineClientTests
{
    /// <summary>
    /// The usual Python command is python on Windows and python3 elsewhere.
    /// </summary>
    static readonly string Python = OperatingSystem.IsWindows() ? "python" : "python3";

    /// <summary>The checkout's stubs/ folder, where the engine stand-in lives.</summary>
    static string Stubs()
    {
        // Walks up from the test binaries to the first parent holding stubs/jejuscrap, so the
        // tests work from any build output folder.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "jejuscrap")))
                return Path.Combine(dir.FullName, "stubs");
        // Reaching the file system root without a match fails the test here, before any engine is
        // started.
        throw new DirectoryNotFoundException("stubs/jejuscrap");
    }

    /// <summary>An engine.json that runs the stand-in, named by FENMETOR_ENGINE_JSON, with its home under the test's folder.</summary>
    static string StandIn(Folders folders)
    {
        // The engine reads its home from JEJUSCRAP_HOME, so its data folder lands under the
        // temporary root and is deleted with it.
        var home = Directory.CreateDirectory(Path.Combine(folders.Root, "home")).FullName;
        var file = Path.Combine(folders.Root, "engine.json");
        File.WriteAllText(file, new JsonObject
        {
            ["python"] = Python,
            ["args"] = new JsonArray("-X", "utf8", "-m", "jejuscrap", "serve"),
            ["workdir"] = Stubs(),
        }.ToJsonString());
        // Folders.Env keeps each variable's first prior value and puts it back on Dispose, so
        // later tests see the old values.
        folders.Env("FENMETOR_ENGINE_JSON", file);
        folders.Env("JEJUSCRAP_HOME", home);
        return home;
    }

    /// <summary>
    /// Request body for one listing page; only the html differs between tests.
    /// </summary>
    static JsonObject Listing(string html) => new()
    {
        ["day"] = "2026-12-10", ["outlet"] = "jeju", ["page"] = 1, ["html"] = html,
    };

    [Fact]
    public async Task EngineLinkReadsAListingAndMakesThePdf()
    {
        using var folders = new Folders();
        var home = StandIn(folders);
        using var engine = new EngineClient();
        var changed = new List<JsonObject>();
        var waiting = new List<bool>();
        engine.Changed += m => { lock (changed) changed.Add(m); };
        engine.Waiting += w => { lock (waiting) waiting.Add(w); };

        // EngineConfig.Find picks up the engine.json set by StandIn, and StartError explains a
        // failed start.
        Assert.True(await engine.StartAsync(EngineConfig.Find()), engine.StartError);
        // The hello reply reports the engine's data folder, expected as home/data.
        Assert.Equal(Path.Combine(home, "data"), engine.Hello!["data"]!.ToString());

        const string page = """<a href="https://news.example/1">첫 기사</a> <a href="https://news.example/2">둘째 기사</a>""";
        var first = await engine.RequestAsync("listing", Listing(page));
        // Sending the same page again finds both links already known, so new drops from 2 to 0.
        var again = await engine.RequestAsync("listing", Listing(page));
        Assert.Equal(2, (int)first["result"]!["new"]!);
        Assert.Equal(0, (int)again["result"]!["new"]!);

        var progress = new List<JsonObject>();
        var others = new List<JsonObject>();
        // The days request is started but not awaited, so both requests are pending together.
        // others stays empty only if messages carrying the make's id reach the make's callback
        // alone.
        var days = engine.RequestAsync("days", new JsonObject(), others.Add);
        var made = await engine.RequestAsync("make", new JsonObject { ["day"] = "2026-12-10" }, progress.Add);
        await days;

        Assert.True(made["ok"]!.GetValue<bool>(), EngineClient.ErrorText(made));
        Assert.Equal(0, (int)made["exit"]!);
        Assert.True(File.Exists(Path.Combine(home, "data", made["made"]!.ToString())));
        // At least one progress message must report the last step, where index equals steps.
        Assert.Contains(progress, p => (int)p["progress"]!["index"]! == (int)p["progress"]!["steps"]!);
        Assert.Empty(others);
        lock (changed) Assert.Contains(changed, m => m["what"]?.ToString() == "made");
        // Waiting is raised true when the work begins and false when it ends, so the first two
        // values are true then false and the last is false.
        lock (waiting) Assert.Equal([true, false], waiting.Take(2));
        lock (waiting) Assert.False(waiting[^1]);
    }

    [Fact]
    public async Task CancelStopsARunningMake()
    {
        using var folders = new Folders();
        var home = StandIn(folders);
        using var engine = new EngineClient();
        Assert.True(await engine.StartAsync(EngineConfig.Find()), engine.StartError);
        // enough articles that the make is still running when the cancel lands
        await engine.RequestAsync("listing", Listing(string.Concat(
            Enumerable.Range(1, 50).Select(n => $"""<a href="https://news.example/{n}">기사 {n}</a>"""))));

        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the progress callback.
        var begun = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Start returns the request id at once along with the task for the final reply. The first
        // progress message completes begun, proving the make is running before the cancel is sent.
        var (id, done) = engine.Start("make", new JsonObject { ["day"] = "2026-12-10" }, _ => begun.TrySetResult());
        await begun.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var cancel = await engine.RequestAsync("cancel", new JsonObject { ["target"] = id });
        var result = await done.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(cancel["ok"]!.GetValue<bool>());
        Assert.Equal("cancelled", result["error"]!["code"]!.ToString());
        // A cancelled make leaves no PDF for the day in the data folder.
        Assert.False(File.Exists(Path.Combine(home, "data", "2026-12-10.pdf")));
    }

    [Fact]
    public async Task StartFailsWithoutConfigWithoutPythonOrWhenHelloIsRefused()
    {
        using var none = new EngineClient();
        // With no config, StartAsync returns false and sets StartError without launching anything.
        Assert.False(await none.StartAsync(null));
        Assert.StartsWith("엔진을 찾지 못했습니다", none.StartError);

        using var missing = new EngineClient();
        // A Python path that does not exist fails the start, and StartError names that path.
        Assert.False(await missing.StartAsync(new EngineConfig("/no/such/python", [], "", "test")));
        Assert.Contains("/no/such/python", missing.StartError);

        using var refusing = new EngineClient();
        // The script answers the hello with ok false, so the start fails and the error parts
        // become StartError. The empty middle part is left out, as the expected text shows.
        Assert.False(await refusing.StartAsync(Script("""
            r = json.loads(sys.stdin.readline())
            print(json.dumps({'id': r['id'], 'ok': False, 'error': {'무엇이': '계약이 다릅니다', '왜': '', '어떻게': '맞추십시오'}}), flush=True)
            """)));
        Assert.Equal("계약이 다릅니다. 맞추십시오.", refusing.StartError);
        Assert.Null(refusing.Hello);
    }

    [Fact]
    public async Task AnEngineThatExitsAnswersEveryPendingRequest()
    {
        using var engine = new EngineClient();
        var exited = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.Exited += why => exited.TrySetResult(why);
        // The script answers the hello, reads one more line (the make request), then exits without
        // replying.
        Assert.True(await engine.StartAsync(Script("""
            r = json.loads(sys.stdin.readline())
            print(json.dumps({'id': r['id'], 'ok': True}), flush=True)
            sys.stdin.readline()
            """)));

        // The timeouts turn a hang into a test failure. The pending make must still be answered,
        // with an engine-exit error.
        var pending = await engine.RequestAsync("make", new JsonObject { ["day"] = "2026-12-10" }).WaitAsync(TimeSpan.FromSeconds(10));
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Once the engine has exited, a new request is answered with the same engine-exit error.
        var after = await engine.RequestAsync("days");

        Assert.Equal("engine-exit", pending["error"]!["code"]!.ToString());
        Assert.Equal("engine-exit", after["error"]!["code"]!.ToString());
    }

    [Fact]
    public async Task AThrowingListenerDoesNotStopTheReplies()
    {
        using var engine = new EngineClient();
        // For each request the script sends a progress event with the id, a changed event with no
        // id, then the reply.
        Assert.True(await engine.StartAsync(Script("""
            for line in sys.stdin:
                r = json.loads(line)
                print(json.dumps({'id': r['id'], 'event': 'progress'}), flush=True)
                print(json.dumps({'event': 'changed'}), flush=True)
                print(json.dumps({'id': r['id'], 'ok': True}), flush=True)
            """)));
        // Both this listener and the make's progress callback throw. The replies must still
        // arrive, and the second request shows that later lines are still read.
        engine.Changed += _ => throw new InvalidOperationException("listener");

        var first = await engine.RequestAsync("make", null, _ => throw new InvalidOperationException("progress"))
            .WaitAsync(TimeSpan.FromSeconds(10));
        var second = await engine.RequestAsync("days").WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(first["ok"]!.GetValue<bool>());
        Assert.True(second["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void ErrorTextLeavesEmptyPartsOut()
    {
        // ErrorText drops the whitespace-only part and adds no second period after the first part,
        // which already ends with one.
        Assert.Equal("엔진이 멈췄습니다. 앱을 다시 여십시오.",
            EngineClient.ErrorText(EngineClient.Fail("engine-exit", "엔진이 멈췄습니다.", " ", "앱을 다시 여십시오")));
        // With no error object, ErrorText returns the fallback message.
        Assert.Equal("알 수 없는 오류", EngineClient.ErrorText(new JsonObject { ["ok"] = false }));
    }

    /// <summary>A few-line engine of the test's own, run by python -c.</summary>
    static EngineConfig Script(string body) =>
        new(Python, ["-X", "utf8", "-c", "import json, sys\n" + body], "", "test");
}
