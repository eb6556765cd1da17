using System.IO;
using System.Runtime.InteropServices;

namespace ObreZa.Core;

/// <summary>App-global API-key storage (Windows Credential Manager by default).</summary>
public static class KeyStore
{
    /// <summary>
    /// The store every component reads: Windows Credential Manager by default, swappable for an in-memory store
    /// in tests.
    /// </summary>
    public static IKeyStore Current { get; set; } = new CredentialKeyStore();

    /// <summary>
    /// A stored key of only whitespace reads as null. The test-block exception is let through, so a
    /// test that touches the real store fails instead of seeing no key.
    /// </summary>
    public static string? Key
    {
        // Any failure but the test block reads as no key.
        get { try { return Current.Read()?.Trim() is { Length: > 0 } key ? key : null; } catch (Exception ex) when (ex is not CredentialStoreBlockedException) { return null; } }
    }
}

/// <summary>Abstraction over secret storage so tests use an in-memory store (never the real Credential Manager).</summary>
public interface IKeyStore
{
    string? Read();
    void Write(string key);
    void Delete();
}

/// <summary>In-memory store; the only store allowed in the test process.</summary>
public sealed class MemoryKeyStore(string? key = null) : IKeyStore
{
    private string? _key = key;
    public string? Read() => _key;
    public void Write(string key) => _key = key;
    public void Delete() => _key = null;
}

public sealed class CredentialStoreBlockedException() : InvalidOperationException("The real Credential Manager is blocked in tests.");
public sealed class CredentialException(int error) : IOException($"Credential Manager error {error}")
{
    public int Error { get; } = error;
}

/// <summary>
/// Thin Credential Manager access: one generic credential, persisted on this machine for the current user.
/// While <see cref="Blocked"/> is set every call throws, so no test can read or overwrite a user's saved API key.
/// </summary>
public sealed class CredentialKeyStore : IKeyStore
{
    public const string Target = "ObreZa/OpenAI";
    /// <summary>
    /// These are the Win32 values for a generic credential that persists across logon sessions for
    /// this user on this machine.
    /// </summary>
    private const uint CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2;

    public static bool Blocked { get; set; }

    public string? Read()
    {
        Guard();
        // Any CredRead failure, including no saved credential, reads as null.
        if (!CredRead(Target, CRED_TYPE_GENERIC, 0, out nint ptr)) return null;
        // CredRead allocated the buffer, and CredFree in finally releases it on every path after a
        // successful read.
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            if (cred.CredentialBlob == 0 || cred.CredentialBlobSize == 0) return null;
            // The blob size is in bytes and the text is UTF-16, so a 102-byte blob is 51
            // characters.
            return Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2);
        }
        finally { CredFree(ptr); }
    }

    public void Write(string key)
    {
        Guard();
        // This is UTF-16LE, which Read decodes with PtrToStringUni. The key is stored untrimmed,
        // and KeyStore.Key trims it on read.
        var bytes = System.Text.Encoding.Unicode.GetBytes(key);
        nint blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC, TargetName = Target,
                UserName = "OpenAI API key", CredentialBlob = blob, CredentialBlobSize = (uint)bytes.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            // SetLastError on the import is what lets GetLastWin32Error report CredWrite's failure
            // code.
            if (!CredWrite(ref cred, 0)) throw new CredentialException(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    public void Delete()
    {
        Guard();
        CredDelete(Target, CRED_TYPE_GENERIC, 0);   // deleting an absent key is a success for callers
    }

    private static void Guard()
    {
        if (Blocked) throw new CredentialStoreBlockedException();
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    /// <summary>
    /// Field order and widths must match the Win32 CREDENTIALW layout. CharSet.Unicode marshals the
    /// string fields as wide strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags, Type;
        public string TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist, AttributeCount;
        public nint Attributes;
        public string TargetAlias, UserName;
    }
}
