/*
 * Persists the last folder chosen for CSV output as a per-user setting, empty until first saved.
 */
namespace Belroto.Audit.Usage.Reports;

internal sealed class CsvConfigurationSettings : System.Configuration.ApplicationSettingsBase {
    [System.Configuration.UserScopedSetting]
    [System.Configuration.DefaultSettingValue("")]
    public string InitialDirectory {
        get { return (string)this[nameof(InitialDirectory)]; }
        set { this[nameof(InitialDirectory)] = value; }
    }
}
