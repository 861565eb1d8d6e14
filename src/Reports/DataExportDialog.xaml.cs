/*
 * Export dialog window. It hands itself to the view model as modal owner, shows the options editor
 * that matches the output type and swaps it when that type changes, and closes with a true result
 * when the view model asks to close. The preview button validates the settings, then shows rows
 * from a fresh data provider in a modal preview.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Reports;

/// <summary>
/// Interaction logic for DataExportDialog.xaml
/// </summary>
public partial class DataExportDialog : RadWindow {
    private readonly CsvConfigurationControl csvConfigurationControl;

    public DataExportDialog(DataExportViewModel vm) {
        InitializeComponent();
        DataContext = vm;
        vm.ModalOwner = this;
        // Created once and reused whenever CSV becomes the output type again.
        csvConfigurationControl = new CsvConfigurationControl(vm.CsvConfigurationVM);
        vm.PropertyChanged += OutputTypeChanged;
        // Called once here so the editor shows before any OutputType change is raised.
        SetOutputConfiguration();

        vm.CloseRequested += (s, e) => CloseRequested();

        // Lets the user drag grid rows to reorder the chosen columns.
        RowReorderBehavior.SetIsEnabled(GridView, true);
    }

    private void OutputTypeChanged(object? s, PropertyChangedEventArgs e) {
        if(e.PropertyName == nameof(DataExportViewModel.OutputType)) {
            SetOutputConfiguration();
        }
    }

    private void SetOutputConfiguration() {
        // Only CSV has an editor; any other type leaves the current content in place.
        switch(((DataExportViewModel)DataContext).OutputType) {
            case OutputType.Csv:
                OutputTypeConfiguration.Content = csvConfigurationControl;
                break;
        }
    }

    /// <summary>
    /// Right-clicking a row outside the selection makes it the only selected and current row, so
    /// menu commands act on it; right-clicking inside a multi-selection keeps that selection.
    /// </summary>
    private void RadContextMenu_Opened(object sender, RoutedEventArgs e) {
        GridViewRow? gridViewRow = ((RadContextMenu)sender).GetClickedElement<GridViewRow>();
        if(gridViewRow != null) {
            ColumnViewModel clickedItem = (ColumnViewModel)gridViewRow.DataContext;
            var selectedColumns = ((DataExportViewModel)DataContext).SelectedColumns;
            if(!selectedColumns.Contains(clickedItem)) {
                selectedColumns.Clear();
                selectedColumns.Add(clickedItem);
                GridView.CurrentItem = clickedItem;
            }
        }
    }

    private void PreviewButton_Click(object sender, RoutedEventArgs e) {
        DataExportViewModel vm = (DataExportViewModel)DataContext;
        // Invalid settings, such as an empty CSV path, stop the preview.
        if(!vm.Validate()) {
            return;
        }
        using PreviewViewModel previewVm = new(vm.CreateDataProvider());
        // The preview view model is disposed once this modal dialog closes.
        PreviewDialog previewDialog = new(previewVm) { Owner = this };
        previewDialog.ShowDialog();
    }

    private void CloseRequested() {
        DialogResult = true;
        Close();
    }
}
