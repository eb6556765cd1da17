using System.Text;
using System.Text.RegularExpressions;

namespace ObreZa.Core;

public sealed partial class TranscriptJoiner
{
    /// <summary>
    /// Holds the whole joined passage; only Add appends to it.
    /// </summary>
    private readonly StringBuilder _all = new();

    public string Text => _all.ToString();

    /// <returns>What was actually added, including any joining space.</returns>
    public string Add(string segment)
    {
        // Example: after "Hello", adding "world" emits " world", adding ", then" emits ", then",
        // and after "。" nothing is inserted.
        string text = Normalize(segment);
        // Blank or whitespace-only segments add nothing, not even a joining space.
        if (text.Length == 0) return "";
        // A space joins segments unless punctuation on either side or existing whitespace makes
        // it unnecessary.
        bool needsSpace = _all.Length > 0 && !NoSpaceBefore(text[0])
                          && !NoSpaceAfter(_all[_all.Length - 1]) && !char.IsWhiteSpace(_all[^1]);
        string emitted = needsSpace ? " " + text : text;
        _all.Append(emitted);
        return emitted;
    }

    /// <summary>
    /// Any run of whitespace becomes one space. Anything the recognizer put there itself is
    /// newline or tab; both break insertion into a field for Return and Tab respectively.
    /// </summary>
    public static string Normalize(string text) => Spaces().Replace(text, " ").Trim();

    /// <summary>
    /// Closing this utterance after the next one starts must not add a space. This is a small
    /// punctuation list, not complete Unicode Pd/Pe/Pf handling.
    /// </summary>
    private static bool NoSpaceBefore(char c) => c is '.' or ',' or '!' or '?' or ':' or ';'
        or ')' or ']' or '}' or '%' or '…';

    /// <summary>Nor after an ideographic full stop and the sentence marks belonging to the same family.</summary>
    private static bool NoSpaceAfter(char c) => c is '。' or '！' or '？' or '．' or '｡';

    /// <summary>
    /// Matches any whitespace run, newlines and tabs included.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
