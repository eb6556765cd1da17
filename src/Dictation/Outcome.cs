/*
 * Three end results: finished, cancelled, or failed.
 */
namespace ObreZa.Dictation;

internal enum Outcome
{
    Done,
    Cancelled,
    Failed
}
