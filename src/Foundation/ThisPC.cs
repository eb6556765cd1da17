namespace ObreZa.Foundation;

/// <summary>What the program asks of Windows itself.</summary>
public static class ThisPC
{
    /// <summary>
    /// Sent with update checks, reviews and counting. .NET reports the real version, not the one a
    /// compatibility shim would give.
    /// </summary>
    public static string WindowsVersion => Environment.OSVersion.Version.ToString(3);

    /// <summary>Opens the address in the default browser.</summary>
    public static void Open(Uri address) => Website.Open(address.AbsoluteUri);
}
