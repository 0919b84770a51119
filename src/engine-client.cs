using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Fenmetor.Engine;

/// The engine as one child `python -m jejuscrap serve`, talking in newline-delimited JSON over
/// stdio: callers correlate by id, progress events fan out per request, and the spontaneous
/// "changed" event is broadcast. The UI sees only `RequestAsync` and the events —
/// never a process, a pipe, or an exception from the far side.
public sealed class EngineClient : IDisposable
{
    /// the contract this client speaks, sent in `hello` and checked by the engine
    public const int Contract = 1;

    private Process? _proc;
    private int _next;
    private readonly object _writeLock = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _pending = new();
    private readonly ConcurrentDictionary<string, Action<JsonObject>> _progress = new();

    public JsonObject? Hello { get; private set; }
    public string? StartError { get; private set; }
    public event Action<JsonObject>? Changed;
    public event Action<string>? Exited;

    /// A request is in flight — the window's bar turns on here and off when the last one answers.
    public event Action<bool>? Waiting;

    public async Task<bool> StartAsync(EngineConfig? config)
    {
        if (config is null)
        {
            this.StartError = "엔진을 찾지 못했습니다. 설정에서 엔진 위치를 정하거나 설치본을 다시 설치하십시오.";
            return false;
        }

        var psi = new ProcessStartInfo(config.Python)
        {
            WorkingDirectory = config.WorkDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var arg in config.Args)
            psi.ArgumentList.Add(arg);

        try
        {
            this._proc = Process.Start(psi) ?? throw new InvalidOperationException("프로세스가 시작되지 않았습니다");
        }
        catch (Exception ex)
        {
            this.StartError = $"엔진을 띄우지 못했습니다({config.Python}). {ex.Message}";
            return false;
        }
        this._proc.EnableRaisingEvents = true;
        this._proc.Exited += (_, _) =>
        {
            // Every call still waiting gets an ordinary failure instead of hanging; TrySetResult
            // leaves calls that were already answered alone.
            foreach (var tcs in this._pending.Values)
                tcs.TrySetResult(Fail("engine-exit", "엔진이 멈췄습니다", "", "앱을 다시 여십시오"));
            this.Exited?.Invoke("엔진이 멈췄습니다");
        };
        _ = Task.Run(this.ReadLoop);
        // stderr is read and dropped: an unread pipe would block a busy engine
        _ = Task.Run(async () =>
        {
            while (await this._proc!.StandardError.ReadLineAsync() is not null) { }
        });

        // Quiet, so starting up never turns the bar on.
        var reply = await this.RequestAsync("hello", new JsonObject { ["contract"] = Contract }, quiet: true);
        // Only a literal `ok: true` counts; a missing `ok` is a failure.
        if (reply["ok"]?.GetValue<bool>() != true)
        {
            this.StartError = ErrorText(reply);
            return false;
        }
        this.Hello = reply;
        return true;
    }

    /// Sends one request; unless `quiet`, it counts toward `Waiting`.
    public Task<JsonObject> RequestAsync(string op, JsonObject? args = null, Action<JsonObject>? onProgress = null, bool quiet = false)
    {
        // Ids are unique across threads and start at "1".
        var done = this.Send(Interlocked.Increment(ref this._next).ToString(), op, args, onProgress);
        return quiet ? done : this.TrackAsync(done);
    }

    /// A request whose id is returned before the answer exists.
    public (string Id, Task<JsonObject> Done) Start(string op, JsonObject args, Action<JsonObject>? onProgress)
    {
        var id = Interlocked.Increment(ref this._next).ToString();
        return (id, this.Send(id, op, args, onProgress));
    }

    private Task<JsonObject> Send(string id, string op, JsonObject? args, Action<JsonObject>? onProgress)
    {
        var msg = args ?? new JsonObject();
        // The caller's own `args` object becomes the message, and `id` and `op` overwrite any keys
        // of those names.
        msg["id"] = id;
        msg["op"] = op;
        // Continuations run off the read loop: a caller resumed inline from `TrySetResult` could
        // otherwise hold up reading every later reply.
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a reply that comes back at once still finds its entry.
        this._pending[id] = tcs;
        if (onProgress is not null)
            this._progress[id] = onProgress;
        if (this._proc is null || this._proc.HasExited)
        {
            tcs.TrySetResult(Fail("engine-exit", "엔진이 돌고 있지 않습니다", "", "앱을 다시 여십시오"));
            return tcs.Task;
        }
        try
        {
            // One line per request: without the lock two callers could interleave their writes on
            // stdin.
            lock (this._writeLock)
            {
                this._proc.StandardInput.WriteLine(msg.ToJsonString());
                // Flushed at once so the engine sees the request now rather than when the buffer
                // fills.
                this._proc.StandardInput.Flush();
            }
        }
        catch (IOException)
        {
            tcs.TrySetResult(Fail("engine-exit", "엔진이 돌고 있지 않습니다", "", "앱을 다시 여십시오"));
        }
        return tcs.Task;
    }

    private int _waiting;

    /// Counts the calls still in flight while leaving the caller's own result untouched: the
    /// window relies on the last call to return taking the bar down with it.
    private async Task<JsonObject> TrackAsync(Task<JsonObject> done)
    {
        // Only the 0→1 and 1→0 edges raise `Waiting`: two overlapping calls give one true and one
        // false.
        if (Interlocked.Increment(ref this._waiting) == 1)
            this.Waiting?.Invoke(true);
        try
        {
            return await done;
        }
        finally
        {
            if (Interlocked.Decrement(ref this._waiting) == 0)
                this.Waiting?.Invoke(false);
        }
    }

    private async Task ReadLoop()
    {
        var reader = this._proc!.StandardOutput;
        while (true)
        {
            var line = await reader.ReadLineAsync();
            if (line is null)
                break; // the reader ends when the process does; `Exited` reports it
            JsonObject? msg;
            // Lines that are not JSON objects are skipped, so stray output cannot stop the loop.
            try { msg = JsonNode.Parse(line) as JsonObject; } catch { continue; }
            if (msg is null)
                continue;
            var id = msg["id"]?.ToString();
            var ev = msg["event"]?.ToString();
            // a listener's own fault stays with it: the loop goes on reading the replies
            if (ev == "progress" && id is not null && this._progress.TryGetValue(id, out var onProgress))
                try { onProgress(msg); } catch { }
            else if (ev == "changed")
                try { this.Changed?.Invoke(msg); } catch { }
            else if (ev is null && id is not null && this._pending.TryRemove(id, out var tcs))
            {
                this._progress.TryRemove(id, out _);
                tcs.TrySetResult(msg);
            }
        }
    }

    /// A failure as the window presents it. The code is stable so tests can pin it.
    public static JsonObject Fail(string code, string what, string why, string how) => new()
    {
        ["ok"] = false,
        ["error"] = new JsonObject { ["code"] = code, ["무엇이"] = what, ["왜"] = why, ["어떻게"] = how },
    };

    public static string ErrorText(JsonObject response)
    {
        var err = response["error"];
        // A response without an `error` object still yields some text.
        if (err is null)
            return "알 수 없는 오류";
        var parts = new[]
        {
            err["무엇이"]?.ToString(), err["왜"]?.ToString(), err["어떻게"]?.ToString(),
        };
        // empty parts are left out so the message has no loose gaps
        return string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.TrimEnd('.') + "."));
    }

    /// The engine's own words next to the Korean ones, when it gave any (plain words
    /// first, the detail one step away).
    public static string? Detail(JsonObject response) =>
        response["error"]?["detail"]?.ToString();

    public void Dispose()
    {
        try
        {
            if (this._proc is { HasExited: false })
            {
                // Closing stdin asks the engine to end; after three seconds the whole tree is
                // killed.
                this._proc.StandardInput.Close();
                if (!this._proc.WaitForExit(3000))
                    this._proc.Kill(entireProcessTree: true);
            }
        }
        catch { }
        this._proc?.Dispose();
        this._proc = null;
    }
}
