/*
 * Reads string values from an INI file through the Win32 GetPrivateProfileString call; a missing
 * key or section yields an empty string.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Belroto.Audit.Usage.Util;

class IniFile
{
    private readonly string? Path;

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);

    public IniFile(string IniPath)
    {
        // The path is made absolute because the Win32 call looks up relative file names in the
        // Windows directory.
        Path = new FileInfo(IniPath).FullName;
    }

    public string Read(string Key, string Section)
    {
        var RetVal = new StringBuilder(255);
        GetPrivateProfileString(Section, Key, "", RetVal, 255, Path!);
        return RetVal.ToString();
    }
}
