using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using ObreZa.Foundation;

namespace ObreZa.Direct;

/// <summary>The review's checks and its sending, kept apart from the window.</summary>
public sealed partial class ReviewWindow
{
    /// <summary>The limits Review_TextLimits names; the site holds reviews to the same.</summary>
    internal const int MinText = 20, MaxText = 2000;

    /// <summary>The first field the form must mark ("name", "rating" or "text"); null when the draft may be sent.</summary>
    internal static string? Check(ReviewDraft draft) =>
        string.IsNullOrWhiteSpace(draft.Name) ? "name"
        : draft.Rating is < 1 or > 5 ? "rating"
        : draft.Text.Trim().Length is < MinText or > MaxText ? "text"
        : null;

    /// <summary>
    /// Posts the review to the site (api/review under Website.Base). Null when the site took it:
    /// it is then marked sent and the draft dropped. Otherwise the field the site refused, or ""
    /// when it named none. Throws when the site can't be reached or fails.
    /// </summary>
    internal static async Task<string?> SendAsync(ReviewDraft draft, Preferences preferences)
    {
        // Name and Windows version, as Review_Note tells the user, with the rating and text.
        using var response = await UpdateChecker.Http.PostAsJsonAsync(new Uri(Website.Base, "api/review"),
            new { name = draft.Name.Trim(), rating = draft.Rating, text = draft.Text.Trim(), windows = ThisPC.WindowsVersion });
        if (response.StatusCode == HttpStatusCode.BadRequest)
            return (await response.Content.ReadFromJsonAsync<Refusal>())?.Field ?? "";
        response.EnsureSuccessStatusCode();
        preferences.ReviewSent = true;
        preferences.ReviewDraft = null;
        return null;
    }

    private sealed record Refusal(string? Field);
}
