/*
 * Binds a CsvConfiguration to the options editor, writing each edit straight into that object so
 * the exporter later sees it. Path carries a required rule, so an empty path fails validation.
 * InitialDirectory is not part of the export; it is read from and saved to per-user settings, so
 * the last folder survives between runs.
 */
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Reports;

public class CsvConfigurationViewModel : ValidatingViewModelBase {
    private readonly CsvConfiguration csvConfiguration;

    public CsvConfigurationViewModel(CsvConfiguration csvConfiguration) {
        this.csvConfiguration = csvConfiguration;
        AddValidator(nameof(Path), new RequiredValidationRule());
    }

    public string? Path {
        get => csvConfiguration.Path;
        set {
            if(csvConfiguration.Path != value) {
                // Validation runs on the incoming value before it is stored, so errors reflect
                // what the user just typed.
                ValidateProperty(value);
                csvConfiguration.Path = value;
                OnPropertyChanged(nameof(Path));
            }
        }
    }

    public string? InitialDirectory {
        // A fresh settings object is built on each read, so the value comes from the persisted
        // store rather than a cached copy.
        get => new CsvConfigurationSettings().InitialDirectory;
        set {
            CsvConfigurationSettings appSettings = new();
            if(appSettings.InitialDirectory != value) {
                appSettings.InitialDirectory = value;
                // Saving at once keeps the folder even if the dialog is cancelled later.
                appSettings.Save();
                OnPropertyChanged(nameof(InitialDirectory));
            }
        }
    }

    public CsvSeparator Separator {
        get => csvConfiguration.Separator;
        set {
            if(csvConfiguration.Separator != value) {
                csvConfiguration.Separator = value;
                OnPropertyChanged(nameof(Separator));
            }
        }
    }

    public bool IncludeHeader {
        get => csvConfiguration.IncludeHeader;
        set {
            if(csvConfiguration.IncludeHeader != value) {
                csvConfiguration.IncludeHeader = value;
                OnPropertyChanged(nameof(IncludeHeader));
            }
        }
    }
}
