using ObreZa.Core;

namespace ObreZa.Dictation;

/// <summary>How a dictation ended.</summary>
/// <param name="Text">What was typed, or would have been: the translation when one was asked for.</param>
/// <param name="Transcribed">The text is the live transcript, because the whole-recording pass failed.</param>
internal sealed record SessionResult(Outcome Outcome, string Text, OpenAIProblem? Problem, TypeResult Typing, bool Transcribed = false);
