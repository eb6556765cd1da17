using System.Runtime.InteropServices;

namespace ObreZa.Dictation;

/// <summary>Reads a process's integrity level, to ask whether Windows will let one
/// window affect another.</summary>
/// <remarks>
/// UIPI: a window can be acted on by a process of equal or higher integrity. An
/// elevated target (integrity S-1-16-12288) refuses a medium-integrity injection,
/// so this is always worth asking first.
/// </remarks>
internal static class Integrity
{
    /// <summary>
    /// The medium RID, which is also used for Own when this process's level cannot be read.
    /// </summary>
    public const int Medium = 0x2000;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 8;
    /// <summary>
    /// The TOKEN_INFORMATION_CLASS value for the integrity label.
    /// </summary>
    private const int TokenIntegrityLevel = 25;

    /// <summary>This application's own integrity level — a process above it is
    /// unreachable.</summary>
    public static int Own { get; } = Of((uint)Environment.ProcessId) ?? Medium;

    /// <summary>True when a window owned by this process can drive the target.</summary>
    public static bool Reachable(uint processId)
    {
        var level = Of(processId);
        // A level that cannot be read counts as unreachable.
        return level.HasValue && level.Value <= Own;
    }

    /// <summary>The integrity RID, or null when it cannot be read.</summary>
    public static int? Of(uint processId)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == nint.Zero) return null;
        try
        {
            if (!OpenProcessToken(process, TOKEN_QUERY, out var token)) return null;
            try
            {
                // The first call only learns the buffer size, so its failure is expected.
                GetTokenInformation(token, TokenIntegrityLevel, nint.Zero, 0, out var length);
                if (length <= 0) return null;
                var buffer = Marshal.AllocHGlobal(length);
                try
                {
                    if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, length, out _)) return null;
                    // TOKEN_MANDATORY_LABEL begins with a pointer to the SID.
                    var sid = Marshal.ReadIntPtr(buffer);
                    // The RID is the last subauthority. S-1-16-12288 has one, read at index 0 as
                    // 12288 (0x3000), above Medium's 8192, so a medium process cannot reach it.
                    var count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                    return count == 0 ? null : Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(nint token, int infoClass, nint info, int length, out int returned);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthority(nint sid, uint index);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthorityCount(nint sid);
}
