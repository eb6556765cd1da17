namespace ObreZa.Direct;

/// <summary>
/// Offline and Error are kept apart because the user is told different things: check the
/// connection, or try again later.
/// </summary>
public enum UpdateStatus { UpToDate, Available, Offline, Error }
