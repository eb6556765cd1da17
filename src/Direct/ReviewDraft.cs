namespace ObreZa.Direct;

/// <summary>The unfinished review, which Preferences keeps between launches.</summary>
/// <param name="Rating">Stars given, 0 for none yet.</param>
public sealed record ReviewDraft(string Name, int Rating, string Text);
