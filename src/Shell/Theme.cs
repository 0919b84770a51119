/*
 * Keeps the app theme as "dark" or "light" and maps it to the matching XAML element, WebView2
 * color-scheme and title-bar theme values.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;

namespace Fenmetor.Shell;

public static class Theme
{
    public static readonly string[] Names = { "dark", "light" };

    /// <summary>
    /// Any stored value other than "light", including none, falls back to dark. The three mappers
    /// below likewise treat every non-light string as dark.
    /// </summary>
    public static string Current => Settings.Get("theme") == "light" ? "light" : "dark";

    public static ElementTheme Element(string theme) => theme == "light" ? ElementTheme.Light : ElementTheme.Dark;
    public static CoreWebView2PreferredColorScheme Web(string theme) => theme == "light" ? CoreWebView2PreferredColorScheme.Light : CoreWebView2PreferredColorScheme.Dark;
    public static TitleBarTheme Bar(string theme) => theme == "light" ? TitleBarTheme.Light : TitleBarTheme.Dark;
}
