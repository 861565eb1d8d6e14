/*
 * Holds user-scoped settings through ApplicationSettingsBase, with a single shared instance in
 * Default. Each property reads and writes the base indexer under its own name, and the attributes
 * supply the defaults. Values persist only when Save is called on the instance.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Belroto.Audit.Usage.Properties;

internal sealed class Settings : ApplicationSettingsBase {
    /// <summary>
    /// Synchronized wraps the instance so that access from several threads is serialized.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// Starts true whenever no stored value exists for this user.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool UpgradeRequired {
        // nameof keeps the indexer key equal to the property name, which the settings attribute
        // registers.
        get { return (bool)this[nameof(UpgradeRequired)]; }
        set { this[nameof(UpgradeRequired)] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string NotesExeDir {
        get { return (string)this[nameof(NotesExeDir)]; }
        set { this[nameof(NotesExeDir)] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string NotesIniPath {
        get { return (string)this[nameof(NotesIniPath)]; }
        set { this[nameof(NotesIniPath)] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string IdFilePath {
        get { return (string)this[nameof(IdFilePath)]; }
        set { this[nameof(IdFilePath)] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string IdFilePassword {
        get { return (string)this[nameof(IdFilePassword)]; }
        set { this[nameof(IdFilePassword)] = value; }
    }

    /// <summary>
    /// Unlike the other settings, this one has no DefaultSettingValue attribute.
    /// </summary>
    [UserScopedSetting]
    public StringCollection Servers {
        get { return (StringCollection)this[nameof(Servers)]; }
        set { this[nameof(Servers)] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SerialNumber {
        get { return (string)this[nameof(SerialNumber)]; }
        set { this[nameof(SerialNumber)] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SerialKey {
        get { return (string)this[nameof(SerialKey)]; }
        set { this[nameof(SerialKey)] = value; }
    }
}
