using System;
using System.Threading;
using WinRT;

namespace Fenmetor;

/// <summary>
/// 자동생성 Main을 대체해 startup에서 Velopack 훅을 처리한다.
/// 훅 처리 종료 코드로 일반 실행을 이어가지 않는다.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Velopack.VelopackApp.Build()
            .OnFirstRun(_ => Shell.IconRefresh.AfterInstall())
            .Run();

        if (!SingleInstance.Claim(args)) return;

        ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(p =>
        {
            var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
