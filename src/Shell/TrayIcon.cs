/*
 * Shows one notification-area icon for a window and keeps it in place. The constructor hooks the
 * window's messages through WndProc and registers the icon through Apply. Idle, Fill and Spin all
 * pass the same icon name to Apply, so only the tooltip changes. Apply adds the icon the first
 * time and modifies it afterwards, taking icon handles from Load's per-name cache. WndProc brings
 * the window back on a left click and re-adds the icon after the shell restarts. Dispose undoes
 * all three: it deletes the icon, destroys the cached handles and removes the hook, using the same
 * id 1.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace Fenmetor.Shell;

/// <summary>
/// 알림 영역의 트레이 아이콘.
///
/// 아이콘을 누르면 창을 되살려 앞으로 가져온다. 쉘이 다시 시작되면 아이콘을 다시 등록한다.
///
/// <see cref="Dispose"/>에서 아이콘을 지운다.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const uint CallbackMessage = 0x8001; // WM_APP + 1
    private const string IconName = "fenmetor";
    private readonly nint _hwnd;
    /// <summary>
    /// Message number the shell broadcasts when the taskbar is created again; WndProc compares
    /// incoming messages against it to know when the icon must be re-added.
    /// </summary>
    private readonly uint _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
    /// <summary>
    /// Keeps the delegate referenced for the object's lifetime so it is not collected while
    /// comctl32 holds a pointer to it. RemoveWindowSubclass needs this same instance.
    /// </summary>
    private readonly SubclassProc _proc;
    private readonly Dictionary<string, nint> _icons = new();
    private string _icon = "";
    private string _tip = "FENMETOR";
    /// <summary>트레이 아이콘이 화면에 있는가</summary>
    public bool Added { get; private set; }
    /// <summary>마지막으로 만든 트레이 아이콘</summary>
    public static TrayIcon? Current { get; private set; }

    public TrayIcon(nint hwnd, DispatcherQueue queue)
    {
        _hwnd = hwnd;
        Current = this;
        _proc = WndProc;
        // Subclass id 1 must match the id Dispose passes to RemoveWindowSubclass.
        SetWindowSubclass(hwnd, _proc, 1, 0);
        Idle("FENMETOR");
    }

    /// <summary>작업이 없을 때</summary>
    public void Idle(string tip) => Apply(IconName, tip);
    /// <summary>처리가 진행되는 동안 — 아이콘은 같고 풍선 글만 바꾼다</summary>
    public void Fill(double fraction, string tip) => Apply(IconName, tip);
    /// <summary>입력을 읽는 동안 — 아이콘은 같고 풍선 글만 바꾼다</summary>
    public void Spin(string tip) => Apply(IconName, tip);

    private void Apply(string name, string tip)
    {
        _tip = tip;
        var icon = Load(name);
        // szTip holds 128 UTF-16 chars including the terminator, so tips are cut to 127. A
        // 200-char tip keeps its first 127 characters.
        var data = new NotifyIconData
        {
            cbSize = (uint)Marshal.SizeOf<NotifyIconData>(), hWnd = _hwnd, uID = 1,
            uFlags = 0x7, uCallbackMessage = CallbackMessage, hIcon = icon,
            szTip = tip.Length <= 127 ? tip : tip[..127],
        };
        // Added stores the NIM_ADD result, so if adding fails the next Apply tries to add again
        // instead of modifying an icon that is not there.
        if (!Added)
            Added = Shell_NotifyIconW(0, ref data); //NIM_ADD
        else
            Shell_NotifyIconW(1, ref data); //NIM_MODIFY
        _icon = name;
    }

    private nint Load(string name)
    {
        // Each .ico file is read once per name, and later calls reuse the stored handle whatever
        // LoadImageW returned. Dispose destroys these handles.
        if (_icons.TryGetValue(name, out var icon))
            return icon;
        var dir = Path.Combine(AppContext.BaseDirectory, "Assets");
        var size = GetSystemMetrics(49); //SM_CXSMICON
        icon = LoadImageW(IntPtr.Zero, Path.Combine(dir, name + ".ico"), 1 /*IMAGE_ICON*/, size, size, 0x10 /*LR_LOADFROMFILE*/);
        _icons[name] = icon;
        return icon;
    }

    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        // 왼쪽 클릭이나 두 번 클릭이면 창을 되살려 앞으로 가져온다
        if (msg == CallbackMessage && ((int)lParam & 0xFFFF) is 0x202 /*WM_LBUTTONUP*/ or 0x203 /*WM_LBUTTONDBLCLK*/)
        {
            ShowWindow(hWnd, 9); //SW_RESTORE
            SetForegroundWindow(hWnd);
        }
        // 쉘이 다시 시작되면 트레이가 빈 채로 남는다 — 기억해 둔 것으로 다시 등록한다
        else if (msg == _taskbarCreated)
        {
            // Clearing Added makes Apply send NIM_ADD rather than NIM_MODIFY; Apply writes the
            // saved name back into _icon.
            Added = false;
            var icon = _icon;
            _icon = "";
            Apply(icon, _tip);
        }
        // Every message, including the clicks handled above, still goes on to default processing.
        return DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // The shell finds the icon to delete by hWnd and uID 1, matching what Apply registered.
        var data = new NotifyIconData { cbSize = (uint)Marshal.SizeOf<NotifyIconData>(), hWnd = _hwnd, uID = 1 };
        Shell_NotifyIconW(2, ref data); //NIM_DELETE
        foreach (var icon in _icons.Values)
            DestroyIcon(icon);
        RemoveWindowSubclass(_hwnd, _proc, 1);
    }

    /// <summary>
    /// Field order and sizes must match the native NOTIFYICONDATAW layout; cbSize, taken from
    /// Marshal.SizeOf, tells the shell which layout it is reading.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersionOrTimeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }
    private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint inst, string name, uint type, int cx, int cy, uint load);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);
    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc proc, nuint id, nuint data);
    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc proc, nuint id);
    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);
}
