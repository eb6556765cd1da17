/*
 * Website.Url puts each page under Website.Base, with a language folder for German cultures but
 * none for English or the invariant culture.
 */
using System.Globalization;
using ObreZa.Foundation;
using Xunit;

namespace ObreZa.Tests;

public class WebsiteTests
{
    [Theory]
    [InlineData("en-GB", Website.Page.Support, "support/")]
    [InlineData("de-CH", Website.Page.WhatsNew, "de/whats-new/")]
    [InlineData("", Website.Page.Home, "")]
    public void Pages_follow_the_interface_language_under_the_site(string culture, Website.Page page, string path) =>
        Assert.Equal(new Uri(Website.Base, path).AbsoluteUri, Website.Url(page, CultureInfo.GetCultureInfo(culture)));
}
