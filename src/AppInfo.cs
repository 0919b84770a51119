using System;
using System.IO;
using System.Reflection;

namespace Fenmetor;

/// <summary>
/// The running build's version and the commit it was built from, read from the
/// assembly's informational version.
/// </summary>
public static class AppInfo
{
    private static readonly Assembly Self = typeof(AppInfo).Assembly;

    /// <summary>
    /// The informational version split at '+':
    /// "0.1.19+47c7a47.dirty", or "0.1.19" when no commit is known.
    /// </summary>
    private static readonly string[] Informational =
        (Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "").Split('+');

    /// <summary>
    /// Splitting an empty string still gives one empty entry, so index 0 always exists. Without an
    /// informational version, this falls back to the assembly version's first three parts.
    /// </summary>
    public static string Version
        => Informational[0] is { Length: > 0 } v ? v : Self.GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// Only the first seven characters are kept, so "47c7a47.dirty" becomes "47c7a47" and the dirty
    /// mark is dropped. A shorter part is kept whole. Text after any further '+' is ignored.
    /// </summary>
    public static string Commit
        => Informational.Length >= 2 ? Informational[1][..Math.Min(7, Informational[1].Length)] : "";

    /// <summary>When this build's assembly was last written.</summary>
    public static DateTime BuiltAt => File.GetLastWriteTime(Self.Location);

    /// <summary>"0.1.39" normally; "0.1.39 (47d30a4)" where the commit is known.</summary>
    public static string Short
        => Commit.Length > 0 ? $"{Version} ({Commit})" : Version;

    /// <summary>"FENMETOR 0.1.39", for any window that wants to say what it is.</summary>
    public static string Title
        => $"FENMETOR {Version}";
}
