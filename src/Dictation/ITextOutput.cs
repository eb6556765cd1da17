/*
 * Text output is abstracted: find the foreground handle, check modifier keys, and type into a
 * target, getting Typed, WindowChanged or Blocked.
 */
namespace ObreZa.Dictation;

internal interface ITextOutput
{
    nint Foreground();
    bool ModifiersDown();
    TypeResult Type(nint target, string text);
}

internal enum TypeResult { Typed, WindowChanged, Blocked }
