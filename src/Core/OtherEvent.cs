/*
 * Holds any event type Parse doesn't map to its own record, with only its name.
 */
namespace ObreZa.Core;

public sealed record OtherEvent(string Name) : RealtimeEvent(Name);
