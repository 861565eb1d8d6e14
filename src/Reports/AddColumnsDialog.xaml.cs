/*
 * Dialog window that shows an AddColumnsViewModel and closes with a true dialog result when OK is
 * clicked.
 */
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Reports;
public partial class AddColumnsDialog : RadWindow {
    public AddColumnsDialog(AddColumnsViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }

    private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e) {
        DialogResult = true;
        Close();
    }
}
