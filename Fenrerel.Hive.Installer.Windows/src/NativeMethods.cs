using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Fenrerel.Hive.Installer.Windows;

/// <summary>The Windows calls of the installer that .NET does not wrap.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Win32 values for LogonUser and RegSetValueEx: service logon type, default logon provider and
    /// REG_MULTI_SZ.
    /// </summary>
    private const int LogonService = 5;
    private const int ProviderDefault = 0;
    private const int RegMultiSz = 7;

    /// <summary>HKLM in the 64-bit view, where the uninstall entry and the session manager live.</summary>
    public static RegistryKey LocalMachine64() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>
    /// Signs the account in the way the service manager will (service logon type).
    /// Accepts <c>DOMAIN\user</c>, <c>user@domain</c> and <c>.\user</c>; <paramref name="detail"/>
    /// is Windows' own message when the sign-in fails.
    /// </summary>
    public static CredentialCheck CheckServiceCredentials(string account, string password, out string detail)
    {
        // "DOM\svc" gives domain "DOM" and user "svc"; ".\svc" gives ".", the local account
        // database. "svc@dom" goes whole as the user with a null domain, and a bare "svc" is
        // looked up locally.
        var slash = account.IndexOf('\\');
        var (domain, user) = slash >= 0 ? (account[..slash], account[(slash + 1)..])
            : account.Contains('@') ? ((string?)null, account)
            : (".", account);
        // Only success matters, so the token is closed at once.
        if (LogonUser(user, domain, password, LogonService, ProviderDefault, out var token))
        {
            CloseHandle(token);
            detail = "";
            return CredentialCheck.Valid;
        }
        // Read before any other call can overwrite it; it is set only because the import has
        // SetLastError = true.
        var error = Marshal.GetLastPInvokeError();
        detail = new Win32Exception(error).Message;
        return error switch
        {
            // Wrong name or password, restricted, outside its logon hours, expired, disabled,
            // password to be changed, locked out.
            1326 or 1327 or 1328 or 1330 or 1331 or 1793 or 1907 or 1909 => CredentialCheck.Bad,
            // 1385 (no right to log on as a service) and 1311 (no logon server) among others:
            // the password may well be right.
            _ => CredentialCheck.Unknown,
        };
    }

    /// <summary>The raw bytes of a value (for <see cref="PendingRenames.Decode"/>), or null when it is missing.</summary>
    public static byte[]? ReadRaw(RegistryKey key, string name)
    {
        var size = 0;
        // The first call passes no buffer and only asks for the size. Any non-zero result, a
        // missing value included, gives null.
        if (RegQueryValueEx(key.Handle, name, IntPtr.Zero, out _, null, ref size) != 0)
        {
            return null;
        }
        var data = new byte[size];
        // The second call may report fewer bytes than the first, so the array is cut to the
        // returned size. A value that grew between the calls makes this call fail, and the result
        // is null.
        return RegQueryValueEx(key.Handle, name, IntPtr.Zero, out _, data, ref size) == 0 ? data[..size] : null;
    }

    /// <summary>Writes bytes made by <see cref="PendingRenames.Encode"/> as a <c>REG_MULTI_SZ</c>, empty strings included.</summary>
    public static void WriteMultiString(RegistryKey key, string name, byte[] data)
    {
        // The bytes are written exactly as given, so the string layout is whatever the encoder
        // produced.
        var error = RegSetValueEx(key.Handle, name, 0, RegMultiSz, data, data.Length);
        if (error != 0)
        {
            throw new Win32Exception(error);
        }
    }

    /// <summary>A <c>.lnk</c> file through the shell's own automation object.</summary>
    public static void CreateShortcut(string path, string target, string workingDir, string description)
    {
        // The shortcut's folder may not exist yet, and creating an existing folder does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The COM object is late-bound through dynamic. throwOnError makes a missing ProgID throw
        // here instead of yielding null.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        var link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.WorkingDirectory = workingDir;
        link.Description = description;
        link.Save();
    }

    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LogonUser(string user, string? domain, string password, int logonType, int provider, out IntPtr token);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The registry functions return their error code directly, so no SetLastError is needed.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueEx(SafeRegistryHandle key, string name, IntPtr reserved, out int type, byte[]? data, ref int size);

    [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(SafeRegistryHandle key, string name, int reserved, int type, byte[] data, int size);
}
