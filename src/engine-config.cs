/*
 * Picks how to launch the engine: Find tries each source in turn and returns null when none
 * exists, and Read maps a JSON file onto the record, keeping its path as Source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Fenmetor.Engine;

/// Where the engine comes from, in this order: an explicit override (a config file
/// named by an environment variable) comes first; a bundled runtime next; and the user's own
/// engine.json last.
public sealed record EngineConfig(string Python, IReadOnlyList<string> Args, string WorkDir, string Source)
{
    public static string UserFile => Settings.Locate("engine.json");
    public static string BundledDir =>
        Path.Combine(AppContext.BaseDirectory, "engine");
    public static bool IsBundled =>
        File.Exists(Path.Combine(BundledDir, "python", "python.exe"));

    public static EngineConfig? Find()
    {
        var fromEnv = Environment.GetEnvironmentVariable("FENMETOR_ENGINE_JSON");
        // An unset or empty variable, or one naming a missing file, falls through to the bundled
        // check.
        if (!string.IsNullOrEmpty(fromEnv) && File.Exists(fromEnv))
            return Read(fromEnv);
        if (IsBundled)
            return new(Path.Combine(BundledDir, "python", "python.exe"),
                ["-I", "-X", "utf8", "-m", "jejuscrap", "serve"], BundledDir, "설치본");
        return File.Exists(UserFile) ? Read(UserFile) : null;
    }

    private static EngineConfig Read(string file)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var r = doc.RootElement;
        // Without "args", the bundled launch arguments are used; a null array entry becomes an
        // empty string.
        var args = r.TryGetProperty("args", out var a)
            ? [.. a.EnumerateArray().Select(x => x.GetString() ?? "")]
            : new List<string> { "-I", "-X", "utf8", "-m", "jejuscrap", "serve" };
        // A missing "python" property throws KeyNotFoundException, which Find does not catch; a
        // missing "workdir" becomes an empty string.
        return new(r.GetProperty("python").GetString() ?? "", args,
            r.TryGetProperty("workdir", out var w) ? w.GetString() ?? "" : "", file);
    }
}
