/*
 * Renames desktop and Start-menu shortcuts from the names in OldNames to NewName, then tells the
 * shell that file associations changed so that cached icons get redrawn. OnceForThisVersion does
 * this at most once per app version, by comparing AppInfo.Version with the value saved under Key.
 * AfterInstall runs on every call. Both rename only when Installed finds the app running from the
 * per-user install folder, and both swallow every exception.
 */
using System.Runtime.InteropServices;

namespace Fenmetor.Shell;

public static class IconRefresh
{
    const string Key = "icon_version";

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    const int SHCNE_ASSOCCHANGED = 0x08000000;
    const uint SHCNF_IDLIST = 0;

    public static void OnceForThisVersion()
    {
        try
        {
            var version = AppInfo.Version;
            // An empty version counts as unknown, so nothing runs and nothing is saved. A saved
            // value equal to the current version means this version has already done the work.
            if (version.Length == 0 || Settings.Get(Key) == version) return;

            if (Installed()) RenameShortcuts();
            // SHCNE_ASSOCCHANGED with no items asks for a global association and icon refresh, so
            // no path is passed.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            Settings.Set(Key, version);                  // 실패하면 표식을 남기지 않아 다음 실행에 다시 한다
        }
        catch (Exception) { }                            // 아이콘 정돈이 앱을 막지 못하게
    }

    public static void AfterInstall()
    {
        try
        {
            if (!Installed()) return;                  // 개발판은 바로가기에 손대지 않는다

            RenameShortcuts();
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception) { }                            // 아이콘 정돈이 이 길을 막지 않게
    }

    const string NewName = "스크랩.lnk";
    static readonly string[] OldNames = { "FENMETOR.lnk", "제주교육.lnk" };

    static bool Installed()
    {
        var current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENMETOR", "current");
        // The full base directory, without its trailing backslash, is compared case-insensitively
        // with the install folder under LocalApplicationData. Any other location counts as a
        // development run.
        return Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\').Equals(current, StringComparison.OrdinalIgnoreCase);
    }

    static void RenameShortcuts()
    {
        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
        {
            var dir = Environment.GetFolderPath(folder);
            if (dir.Length == 0) continue;

            var target = Path.Combine(dir, NewName);
            // If both old names exist, the first one found is moved to NewName and the later one
            // is deleted, because target exists by then. An IO or access failure skips only that
            // one file.
            foreach (var oldName in OldNames)
            {
                try
                {
                    var oldPath = Path.Combine(dir, oldName);
                    if (!File.Exists(oldPath)) continue;

                    if (File.Exists(target)) File.Delete(oldPath);        // 새 이름이 이미 있으면 옛것은 치운다
                    else File.Move(oldPath, target);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
