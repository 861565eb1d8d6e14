/*
 * Hosts the CSV options editor, binding it to the view model it is given.
 */
using System.Windows;
using System.Windows.Controls;

namespace Belroto.Audit.Usage.Reports;

/// <summary>
/// Interaction logic for CsvConfigurationControl.xaml
/// </summary>
public partial class CsvConfigurationControl : UserControl {
    public CsvConfigurationControl(CsvConfigurationViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }
}
