/*
 * Checks how EngineConfig.Find chooses an engine.json. A user file in the current settings folder
 * is used until FENMETOR_ENGINE_JSON names another file, which then wins. Fields that file leaves
 * out take defaults, and Find returns null when neither file exists.
 */
using Fenmetor.Engine;
using Xunit;

namespace Fenmetor.Tests;

public class EngineConfigTests
{
    [Fact]
    public void EnvironmentFileWinsOverTheUsersAndArgsDefault()
    {
        using var folders = new Folders();
        Directory.CreateDirectory(folders.Current);
        File.WriteAllText(Path.Combine(folders.Current, "engine.json"),
            """{ "python": "user-python", "args": ["-m", "x"], "workdir": "w" }""");
        var named = Path.Combine(folders.Root, "named.json");
        File.WriteAllText(named, """{ "python": "named-python" }""");

        // Only the user's engine.json exists yet, so its python is used.
        Assert.Equal("user-python", EngineConfig.Find()!.Python);

        folders.Env("FENMETOR_ENGINE_JSON", named);
        var found = EngineConfig.Find()!;
        // Source records the file that was read, and a missing workdir becomes an empty string.
        Assert.Equal(("named-python", named, ""), (found.Python, found.Source, found.WorkDir));
        // The named file gives no args, so the default jejuscrap serve command line is used, not
        // the user file's args.
        Assert.Equal(["-I", "-X", "utf8", "-m", "jejuscrap", "serve"], found.Args);
    }

    [Fact]
    public void NothingFoundWithoutEitherFile()
    {
        using var folders = new Folders();
        // The named file is never written and no user file exists.
        folders.Env("FENMETOR_ENGINE_JSON", Path.Combine(folders.Root, "missing.json"));

        Assert.Null(EngineConfig.Find());
    }
}
