/*
 * Shows an AdviserImportViewModel in a Telerik window and closes the window with a true
 * DialogResult when the view-model raises CloseRequested.
 */
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Adviser;

public partial class AdviserImportDialog : RadWindow
{
    public AdviserImportDialog(AdviserImportViewModel aivm)
    {
        InitializeComponent();
        this.DataContext = aivm;
        aivm.CloseRequested += (s, e) => CloseRequested();
    }

    private void CloseRequested()
    {
        this.DialogResult = true;
        Close();
    }
}
