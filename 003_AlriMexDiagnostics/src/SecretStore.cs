using System.Runtime.InteropServices;
using System.Text;

namespace AlriMex.Diagnostics;

/// <summary>
/// Resolves secrets by name: the environment variable first, then on Windows the Credential
/// Manager entry AlriMex/NAME. Values are returned to the caller only, never logged.
/// Also shipped into generated projects, so it uses the base library only.
/// </summary>
public static class SecretStore
{
    public static (string? Value, string? Where) Resolve(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrEmpty(value)) return (value, $"environment variable {name}");
        if (OperatingSystem.IsWindows() && ReadCredential(Target(name)) is { Length: > 0 } stored) return (stored, CredentialLocation(name));
        return (null, null);
    }

    public static string CredentialLocation(string name) => $"Windows Credential Manager (entry {Target(name)})";

    /// <summary>Stores a secret for the current Windows user. Elsewhere there is no store to write to.</summary>
    /// <exception cref="PlatformNotSupportedException">Not on Windows; the message says how to set the variable instead.</exception>
    public static void Write(string name, string value)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException($"This system has no secret store. Run  export {name}='<value>'  in the shell that starts AlriMex or 'dotnet test' (add it to your shell profile to keep it).");
        var blob = Encoding.Unicode.GetBytes(value);
        var credential = new Credential { Type = 1, TargetName = Target(name), UserName = Environment.UserName, Persist = 2, CredentialBlobSize = blob.Length, CredentialBlob = Marshal.AllocHGlobal(blob.Length) };
        try
        {
            Marshal.Copy(blob, 0, credential.CredentialBlob, blob.Length);
            if (!CredWrite(ref credential, 0)) throw new InvalidOperationException($"Could not store {name} in {CredentialLocation(name)} (error {Marshal.GetLastWin32Error()}).");
        }
        finally { Marshal.FreeHGlobal(credential.CredentialBlob); }
    }

    private static string Target(string name) => "AlriMex/" + name;

    private static string? ReadCredential(string target)
    {
        if (!CredRead(target, 1, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            return Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
        }
        finally { CredFree(pointer); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
