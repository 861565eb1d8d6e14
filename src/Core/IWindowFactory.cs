/*
 * Declares the windows and dialogs that view-models open, each placed over a modal owner passed as
 * a plain object. Three calls return a bool, and the Adviser import and log convert dialogs are
 * given the settings object for their task.
 */
using Belroto.Audit.Usage.Adviser;

namespace Belroto.Audit.Usage.Core;

/// <summary>
/// Shows the program's windows and dialogs for the view-models.
/// </summary>
internal interface IWindowFactory
{
    bool RunConfiguration(object modalOwner);

    void Alert(object modalOwner, string message);

    void ShowLicenseDialog(object modalOwner);

    void ShowAboutDialog(object modalOwner, Data data);

    bool ShowAdviserImportDialog(object modalOwner, AdviserImport ai);

    void ShowFiltersDialog(object modalOwner);

    bool ShowLogConvertDialog(object modalOwner, LogConvert.LogConvert lc);

    void ShowExportDataDialog(object modalOwner, Data data);
}
