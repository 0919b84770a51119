using Xunit;

// 테스트가 프로세스 환경 변수(설정·엔진 폴더)를 바꾸므로 차례로 돈다.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenmetor.Tests;

/// <summary>
/// 임시 폴더 하나. Linux 의 .NET 은 ApplicationData 를 XDG_CONFIG_HOME,
/// LocalApplicationData 를 XDG_DATA_HOME 에서 가져오므로 둘을 이 아래로 돌린다.
/// </summary>
public sealed class Folders : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("fenmetor-").FullName;
    public string Current => Path.Combine(Root, "config", "FENMETOR");
    public string Legacy => Path.Combine(Root, "data", "FENMETOR");

    public Folders()
    {
        // GetFolderPath 는 없는 폴더를 빈 문자열로 돌려준다 — Windows 처럼 두 폴더를 둔다
        foreach (var (name, dir) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Env(name, Directory.CreateDirectory(Path.Combine(Root, dir)).FullName);
    }

    /// <summary>환경 변수를 바꾸고, 끝나면 되돌린다.</summary>
    public void Env(string name, string? value)
    {
        // TryAdd keeps only the first value seen, so setting a name twice still restores what it
        // was before the test.
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        // Variables are put back before the folder is deleted, and a failed delete is ignored.
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
