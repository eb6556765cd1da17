namespace ObreZa.Direct;

/// <summary>Update is set only when the status is Available.</summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update);
