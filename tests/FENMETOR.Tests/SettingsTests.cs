/*
 * Checks Settings, which stores string values by key in app.json inside the current settings
 * folder. Each test's Folders points that folder under a temporary root, so tests start without an
 * app.json. An unreadable file reads as empty and is replaced on the next write. A legacy app.json
 * is copied to the current place once. Number reads a stored value as a positive number or returns
 * null.
 */
using Xunit;

namespace Fenmetor.Tests;

public class SettingsTests
{
    [Fact]
    public void SetThenGetGoesThroughAppJson()
    {
        using var folders = new Folders();

        // Each Set writes app.json, which the file check below relies on.
        Settings.Set("theme", "light");
        Settings.Set("home", @"D:\스크랩");

        Assert.Equal("light", Settings.Get("theme"));
        Assert.Equal(@"D:\스크랩", Settings.Get("home"));
        Assert.Contains("\"theme\"", File.ReadAllText(Path.Combine(folders.Current, "app.json")));
        Assert.Null(Settings.Get("Theme"));     // 키는 대소문자를 가린다
    }

    [Fact]
    public void UnreadableAppJsonIsReplacedByTheWrittenKey()
    {
        using var folders = new Folders();
        Directory.CreateDirectory(folders.Current);
        // Broken JSON makes Get return null instead of throwing.
        File.WriteAllText(Path.Combine(folders.Current, "app.json"), "{ 깨진");

        Assert.Null(Settings.Get("theme"));
        Settings.Set("theme", "dark");

        Assert.Equal("dark", Settings.Get("theme"));
    }

    [Fact]
    public void LegacyFileIsCopiedOnlyOnce()
    {
        using var folders = new Folders();
        Directory.CreateDirectory(folders.Legacy);
        File.WriteAllText(Path.Combine(folders.Legacy, "app.json"), """{ "home": "old" }""");

        // Locate copies the legacy app.json into the current folder and returns the new path.
        Assert.Equal(Path.Combine(folders.Current, "app.json"), Settings.Locate("app.json"));
        Assert.Equal("old", Settings.Get("home"));

        File.WriteAllText(Path.Combine(folders.Legacy, "app.json"), """{ "home": "older" }""");
        Settings.Set("theme", "light");
        Assert.Equal("old", Settings.Get("home"));   // 새 자리에 있으면 다시 가져오지 않는다
    }

    [Fact]
    public void NumberIsNullWhenMissingUnreadableZeroOrNegative()
    {
        using var folders = new Folders();
        // Number returns null for text that does not parse, for zero and for negatives, while
        // SetNumber's 1280.4 reads back as 1280.
        Settings.Set("unreadable", "넓게");
        Settings.Set("zero", "0");
        Settings.Set("negative", "-3");
        Settings.SetNumber("width", 1280.4);

        Assert.Null(Settings.Number("missing"));
        Assert.Null(Settings.Number("unreadable"));
        Assert.Null(Settings.Number("zero"));
        Assert.Null(Settings.Number("negative"));
        Assert.Equal(1280, Settings.Number("width"));
    }
}
