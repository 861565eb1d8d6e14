/*
 * Edits copies of an AdviserImport's server and path, and writes them back to that import only
 * when OkCommand runs.
 */
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Adviser;

public class AdviserImportViewModel
{
    private readonly AdviserImport ai;

    public AdviserImportViewModel(AdviserImport ai)
    {
        this.ai = ai;
        OkCommand = new DelegateCommand(obj => OnOk());
        DbServer = ai.DbServer;
        DbPath = ai.DbPath;
    }

    public string DbServer { get; set; }
    public string DbPath { get; set; }
    public DelegateCommand OkCommand { get; private set; }

    public event EventHandler CloseRequested;

    /// <summary>
    /// The values are written back before CloseRequested is raised, so they are already set on the
    /// import when the dialog closes.
    /// </summary>
    private void OnOk()
    {
        ai.DbServer = this.DbServer;
        ai.DbPath = this.DbPath;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
