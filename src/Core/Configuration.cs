/*
 * Static facade over the application's Settings.Default. Each property reads and writes the user
 * setting directly, changes stay in memory until Save persists them, and Reload discards unsaved
 * changes.
 */
using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using Belroto.Audit.Usage.Properties;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Core;

public static class Configuration
{
    internal static string NotesExeDir
    {
        get => Settings.Default.NotesExeDir;
        set => Settings.Default.NotesExeDir = value;
    }

    internal static string NotesIniPath
    {
        get => Settings.Default.NotesIniPath;
        set => Settings.Default.NotesIniPath = value;
    }

    internal static string IdFilePath
    {
        get => Settings.Default.IdFilePath;
        set => Settings.Default.IdFilePath = value;
    }

    internal static string IdFilePassword
    {
        get
        {
            // The stored value is Base64 of DPAPI-protected UTF-16 bytes. An empty setting decodes
            // to zero bytes and is returned as "" without calling Unprotect.
            var encryptedBytes = Convert.FromBase64String(Settings.Default.IdFilePassword);
            if (encryptedBytes.Length == 0)
            {
                return "";
            }

            var unprotectedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(unprotectedBytes);
        }
        set
        {
            var bytes = Encoding.Unicode.GetBytes(value);
            // With CurrentUser scope, only the same Windows user account can unprotect the value
            // later.
            var encryptedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            Settings.Default.IdFilePassword = Convert.ToBase64String(encryptedBytes);
        }
    }

    public static StringCollection Servers
    {
        get
        {
            // Created lazily so callers can use Add, Remove and Contains without null checks; the
            // new empty collection is kept in the settings.
            if (Settings.Default.Servers == null)
            {
                Settings.Default.Servers = new StringCollection();
            }

            return Settings.Default.Servers;
        }

        set => Settings.Default.Servers = value;
    }

    public static void Save()
    {
        Settings.Default.Save();
    }

    public static void Reload()
    {
        Settings.Default.Reload();
    }

}
