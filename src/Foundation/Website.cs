using System.Diagnostics;
using System.Globalization;

namespace ObreZa.Foundation;

/// <summary>The maker's site: its pages, in the interface language, and the browser that opens them.</summary>
public static class Website
{
    public enum Page { Home, WhatsNew, Support, Privacy }

    /// <summary>
    /// Every page and site service is relative to this, so one start option (--site) moves them
    /// all. It ends with a slash, or relative addresses would replace its last segment.
    /// </summary>
    public static Uri Base { get; set; } = new("https://belsarel.com/voice/");

    /// <summary>Hands the address to Windows, which opens it in the default browser.</summary>
    public static void Open(string address) =>
        Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose();

    public static void Open(Page page) => Open(Url(page, CultureInfo.CurrentUICulture));

    public static string Url(Page page, CultureInfo culture) => Address(culture, page switch
    {
        Page.WhatsNew => "whats-new/",
        Page.Support => "support/",
        Page.Privacy => "privacy/",
        _ => "",
    });

    public static string CoffeeUrl(CultureInfo culture) => Address(culture, "coffee/");

    /// <summary>
    /// English pages sit at the site's root, the others under their language ("de/support/"): the
    /// site keeps one page per language, not per region, so "de-CH" reads the German one.
    /// </summary>
    private static string Address(CultureInfo culture, string path)
    {
        var language = culture.TwoLetterISOLanguageName;
        var prefix = language is "en" or "iv" ? "" : language + "/";
        return new Uri(Base, prefix + path).AbsoluteUri;
    }
}
