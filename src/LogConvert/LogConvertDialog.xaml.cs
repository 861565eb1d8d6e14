/*
 * Shows the log convert settings bound to the given view model, and closes with a true result when
 * the model asks.
 */
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.LogConvert;

public partial class LogConvertDialog : RadWindow
{
    public LogConvertDialog(LogConvertViewModel lcvm)
    {
        InitializeComponent();
        this.DataContext = lcvm;
        lcvm.CloseRequested += (s, e) => CloseRequested();
    }

    private void CloseRequested()
    {
        this.DialogResult = true;
        Close();
    }
}
