using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Fenmetor;

/// <summary>
/// JENS의 직접 실행본은 세션당 하나만 떠 있어야 한다. 판단 기준은 세션 범위의
/// 이름 있는 뮤텍스이고, 이미 실행 중인 인스턴스가 있으면 그 창을 앞으로 가져온다.
/// </summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\FENMETOR-app";
    private static Mutex? _mutex;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
    private const int SwRestore = 9;
    private const uint MbOk = 0x0, MbIconInformation = 0x40, MbSetForeground = 0x10000, MbTopmost = 0x40000;

    public static bool Claim(string[] args)
    {
        // 개발 디버거는 각자 별도의 프로세스다. 기존 실행본이 있어도 종료하지 않고
        // 기존 앱을 앞으로 가져오기만 해서는, 방금 띄운 디버거가 같은 그래프를
        // 제어하지 못하는 경우가 생긴다.
        if (args.Contains("--debug-port") || args.Contains("--size")) return true;

        _mutex = new Mutex(false, MutexName);
        if (Take(TimeSpan.Zero)) return true;

        var deadline = DateTime.Now.AddSeconds(5);
        foreach (var other in Others())
        {
            try { deadline = new[] { deadline, other.StartTime.AddSeconds(30) }.Max(); }
            catch (Exception) { }
        }

        while (DateTime.Now < deadline)
        {
            if (BringOtherToFront()) return false;
            if (Take(TimeSpan.FromMilliseconds(250))) return true;
        }

        // 헤드리스/크래시로 남은 프로세스는 어떤 창도 내지 않으므로 앞으로
        // 가져오기가 끝내 실패한다. 이처럼 창이 없는 중복만 자동으로 정리한 뒤
        // 뮤텍스를 다시 기다린다. 창이 있는 중복은 위에서 처리된다.
        foreach (var other in Others().Where(p => p.MainWindowHandle == IntPtr.Zero))
        {
            try
            {
                other.Kill(true);
                other.WaitForExit(5000);
            }
            catch (Exception) { }
        }

        Take(TimeSpan.FromSeconds(5));
        return true;
    }

    private static bool Take(TimeSpan wait)
    {
        try { return _mutex!.WaitOne(wait); }
        catch (AbandonedMutexException) { return true; }
    }

    private static System.Collections.Generic.IEnumerable<Process> Others()
    {
        var self = Environment.ProcessId;
        // Velopack의 단계 실행본은 홈이 아니라 %LOCALAPPDATA%/FENMETOR/FENMETOR.exe다.
        // 이 스텁은 중복 인스턴스로 세지 않는다.
        var stub = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENMETOR", "FENMETOR.exe");
        foreach (var p in Process.GetProcessesByName("FENMETOR"))
        {
            if (p.Id == self) continue;
            string? file = null;
            try { file = p.MainModule?.FileName; } catch (Exception) { }
            if (file is not null && string.Equals(file, stub, StringComparison.OrdinalIgnoreCase)) continue;
            yield return p;
        }
    }

    /// <summary>
    /// 이미 실행 중인 인스턴스를 앞으로. 실제 창이 있는 순간 true.
    /// 시작 직후에는 MainWindowHandle이 비어 있을 수 있으므로 새로 읽는다.
    /// </summary>
    private static bool BringOtherToFront()
    {
        foreach (var p in Others())
        {
            p.Refresh();
            var hwnd = p.MainWindowHandle;
            if (hwnd == IntPtr.Zero) continue;

            // 복원/포커스가 Windows 차단으로 실패해도 사용자는 자신이 얻은 경고를 본다.
            MessageBoxW(IntPtr.Zero, "JENS가 이미 실행 중입니다. 중복 실행할 수 없습니다.", "FENMETOR",
                MbOk | MbIconInformation | MbSetForeground | MbTopmost);
            if (IsIconic(hwnd)) ShowWindow(hwnd, SwRestore);
            SetForegroundWindow(hwnd);
            return true;
        }

        return false;
    }
}
