/*
 * Window bound to an SdcPickerViewModel; it registers itself as the view model's ModalOwner for
 * prompts and closes with a true DialogResult whenever the view model raises CloseRequested.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Belroto.Audit.Usage.Core;

namespace Belroto.Audit.Usage.Reports;

/// <summary>
/// Interaction logic for SdcPickerDialog.xaml
/// </summary>
public partial class SdcPickerDialog : RadWindow
{
    public SdcPickerDialog(SdcPickerViewModel vm)
    {
        InitializeComponent();

        this.DataContext = vm;
        vm.ModalOwner = this;

        vm.CloseRequested += (s, e) =>
        {
            this.CloseRequested();
        };
    }

    private void CloseRequested()
    {
        // Also true after the last configuration is deleted, when SelectedItem is null.
        this.DialogResult = true;
        this.Close();
    }
}
