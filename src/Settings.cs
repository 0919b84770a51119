using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenmetor;

/// <summary>
/// %APPDATA%/FENMETOR/app.json — 단일 키–값 저장소. 값은 문자열로 보관한다.
/// 읽을 수 없으면 기록한 키만 쓰고 디렉터리를 만든다.
///
/// 예전에는 %LOCALAPPDATA%/FENMETOR 아래에 파일을 두었다. 새 파일이 없고 예전
/// 파일만 있으면 예전 파일을 한 번만 복사한다.
/// </summary>
public static class Settings
{
    private static string File => Locate("app.json");

    /// <summary>
    /// <paramref name="name"/>의 실제 경로. 예전 위치에만 파일이 남아 있으면 한 번
    /// 가져온다. 가져오지 못하면 예전 위치를 그대로 쓴다.
    /// </summary>
    public static string Locate(string name)
    {
        var current = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENMETOR", name);
        var legacy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENMETOR", name);

        if (!System.IO.File.Exists(current) && System.IO.File.Exists(legacy))
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                // Copy does not overwrite. If the new file appears after the check, this throws
                // and the old location is used.
                System.IO.File.Copy(legacy, current);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return legacy;
            }
        }

        return current;
    }

    // 키는 두 줄 명령행 계약과 대응해 대소문자를 구분한다.
    public static string? Get(string key)
    {
        // A "--key value" pair on the command line overrides the file. Only the first match
        // counts, and Set never changes it.
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "--" + key);
        if (i >= 0 && i + 1 < args.Length) return args[i + 1];
        try { return JsonNode.Parse(System.IO.File.ReadAllText(File))?[key]?.ToString(); }
        catch { return null; }
    }

    /// <summary>
    /// 숫자 설정. 값이 없거나 읽히지 않거나 0 이하면 null — null은 화면이 자기 값을
    /// 그대로 두는 신호이고, Zero는 어떤 화면에서도 의미 있는 값이 아니다.
    /// </summary>
    public static double? Number(string key) =>
        double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0
            ? v
            : null;

    /// <summary>
    /// Rounds half to even, so 2.5 is stored as "2" and 3.5 as "4". Null is stored as "", which
    /// Number reads back as null.
    /// </summary>
    public static void SetNumber(string key, double? value) =>
        Set(key, value is { } v ? Math.Round(v).ToString(CultureInfo.InvariantCulture) : "");

    public static void Set(string key, string value)
    {
        JsonObject cfg;
        // A missing, unreadable or non-object file starts from an empty object, so writing drops
        // every key it held.
        try { cfg = JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject ?? new(); }
        catch { cfg = new(); }

        cfg[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, cfg.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
