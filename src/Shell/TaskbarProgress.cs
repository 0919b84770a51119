using System.IO;
using System.Runtime.InteropServices;

namespace Fenmetor.Shell;

public static partial class TaskbarProgress
{
    /// <summary>
    /// The values are the ITaskbarList3 progress flags and are passed through unchanged as int.
    /// </summary>
    public enum State { None = 0, Indeterminate = 0x1, Normal = 0x2, Error = 0x4, Paused = 0x8 }

    static ITaskbarList3? _list;

    static IntPtr _badge;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr LoadImageW(IntPtr inst, string name, uint type, int cx, int cy, uint load);

    const uint IMAGE_ICON = 1;
    const uint LR_LOADFROMFILE = 0x10;

    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    const int SM_CXSMICON = 49;

    public static void Set(IntPtr hwnd, State state, double fraction = 0)
    {
        try
        {
            _list ??= Create();
            _list.SetProgressState(hwnd, (int)state);
            // Only states that draw a bar get a value. The fraction is clamped to 0–1 and scaled
            // to thousandths, so 0.25 becomes 250 of 1000 and 1.5 becomes 1000.
            if (state is State.Normal or State.Error or State.Paused) _list.SetProgressValue(hwnd, (ulong)(Math.Clamp(fraction, 0, 1) * 1000), 1000);
        }
        catch (COMException) { }
    }

    public static void Badge(IntPtr hwnd, string? text)
    {
        try
        {
            _list ??= Create();
            if (text is null)
            {
                // A null text removes both the overlay and the tooltip, and the cached icon handle
                // is kept for later use.
                _list.SetOverlayIcon(hwnd, IntPtr.Zero, null);
                _list.SetThumbnailTooltip(hwnd, null);
                return;
            }
            if (_badge == IntPtr.Zero)
            {
                // The icon is loaded at the system small-icon size. If loading fails, _badge stays
                // zero and the load is retried on the next call.
                var cx = GetSystemMetrics(SM_CXSMICON);
                _badge = LoadImageW(IntPtr.Zero, Path.Combine(AppContext.BaseDirectory, "Assets", "updated.ico"), IMAGE_ICON, cx, cx, LR_LOADFROMFILE);
            }
            _list.SetOverlayIcon(hwnd, _badge, text);
            _list.SetThumbnailTooltip(hwnd, text);
        }
        catch (COMException) { }
    }

    static ITaskbarList3 Create()
    {
        var list = (ITaskbarList3)new TaskbarListClass();
        list.HrInit();
        return list;
    }

    // 작업 표시줄 목록의 COM 클래스(CLSID_TaskbarList) — ITaskbarList3 를 낸다
    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    class TaskbarListClass { }

    /// <summary>
    /// The methods must stay in vtable order after IUnknown, including the unused tab and
    /// thumbnail-toolbar ones, because COM interop calls them by slot.
    /// </summary>
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int flags);
        void RegisterTab(IntPtr tab, IntPtr mdi);
        void UnregisterTab(IntPtr tab);
        void SetTabOrder(IntPtr tab, IntPtr insertBefore);
        void SetTabActive(IntPtr tab, IntPtr mdi, uint reserved);
        void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarSetImageList(IntPtr hwnd, IntPtr imageList);
        void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
        void SetThumbnailTooltip(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string? tip);
    }
}
