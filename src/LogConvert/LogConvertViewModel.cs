/*
 * Holds editable copies of the log convert settings; OK writes them back to the settings object
 * and raises CloseRequested, which the dialog handles by closing.
 */
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.LogConvert;

public class LogConvertViewModel
{
    private readonly LogConvert lc;

    public LogConvertViewModel(LogConvert lc)
    {
        this.lc = lc;
        OkCommand = new DelegateCommand(obj => OnOk());
        DbServer = lc.DbServer;
        DbPath = lc.DbPath;
    }

    public string DbServer { get; set; }
    public string DbPath { get; set; }
    /// <summary>
    /// Not filled from the settings, so it stays null unless entered, and OK copies that null back.
    /// </summary>
    public string DestinationDirectory { get; set; }
    public DelegateCommand OkCommand { get; private set; }

    public event EventHandler CloseRequested;

    private void OnOk()
    {
        lc.DbServer = this.DbServer;
        lc.DbPath = this.DbPath;
        lc.DestinationDirectory = this.DestinationDirectory;
        OnCloseRequested();
    }

    private void OnCloseRequested()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
