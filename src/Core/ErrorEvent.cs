/*
 * Holds a service error event's code and message, empty when absent.
 */
namespace ObreZa.Core;

public sealed record ErrorEvent(string Code, string Message) : RealtimeEvent("error");
