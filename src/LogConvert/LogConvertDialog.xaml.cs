using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.LogConvert;

public partial class LogConvertDialog : RadWindow
{
    public LogConvertDialog(LogConvertViewModel livm)
    {
        InitializeComponent();
        this.DataContext = livm;
        livm.CloseRequested += (s, e) => CloseRequested();
    }

    private void CloseRequested()
    {
        this.DialogResult = true;
        Close();
    }
}
