using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Belroto.Audit.Usage.Util;

public static class FileUtils
{
    /// <summary>
    /// The program's folder under the user's local application data (usage.db, logs, logscan, filters, saved configurations).
    /// </summary>
    public static string GetLocalApplicationDataPath()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belroto", "Usage");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string GetTemporaryDirectory()
    {
        // Each call creates a new, uniquely named folder, and the caller is responsible for
        // deleting it.
        return Directory.CreateTempSubdirectory("usage").FullName;
    }

    public static void DeleteTemporaryDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    /// <summary>
    /// Quotes an argument for a command line, as the Windows command line parser reads it.
    /// </summary>
    public static string EscapeCommandArgument(string argument)
    {
        // The argument is returned bare only when it is non-empty and has no space, tab or quote;
        // an empty argument becomes a pair of quotes.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0)
        {
            return argument;
        }

        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            // backslashes before a quote are escaped, as is the quote
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote stays a quote: C:\a b\ becomes
        // "C:\a b\\".
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// A server's name as one folder name that is safe on any file system.
    /// </summary>
    public static string EncodeServer(string server)
    {
        // Every character except letters, digits and -._~ is percent-encoded, so CN=Srv/O=Org
        // becomes CN%3DSrv%2FO%3DOrg.
        return Uri.EscapeDataString(server);
    }

    /// <summary>
    /// True if the file is a 64-bit PE image; false when it is 32-bit, missing or unreadable.
    /// </summary>
    public static bool IsUnmanagedDll64Bit(string path)
    {
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            // Offset 0x3C of a PE file holds the PE header offset, and 4 more bytes skip the PE
            // signature to reach the machine field.
            reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
            reader.BaseStream.Seek(reader.ReadInt32() + 4, SeekOrigin.Begin);
            var machine = reader.ReadUInt16();
            return machine == 0x8664 || machine == 0xAA64; // AMD64, ARM64
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void LaunchFile(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
