namespace ObreZa.Core;

/// <summary>
/// How a whole recording is transcribed: a null language lets the model find it.
/// </summary>
public sealed record FileTranscription(string? Language = null, string? Prompt = null)
{
    public static FileTranscription Default { get; } = new();
    public string Model => OpenAI.FileModel;
    /// <summary>The form field the language goes in.</summary>
    public string LanguageField => "language";
}
