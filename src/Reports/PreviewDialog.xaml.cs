/*
 * Preview window that builds its grid columns in code from the view model's Titles and closes
 * after running the view model's OK command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Belroto.Audit.Usage.Reports;

/// <summary>
/// Interaction logic for PreviewDialog.xaml
/// </summary>
public partial class PreviewDialog : RadWindow
{
    public PreviewDialog(PreviewViewModel pvm)
    {
        InitializeComponent();
        DataContext = pvm;

        // Runs after DataContext is set, because column setup reads Titles from it.
        InitializeColumns();
    }

    private void InitializeColumns()
    {
        var titles = ((PreviewViewModel)DataContext).Titles;

        for (var i = 0;i < titles.Count;i++)
        {
            // Column i binds to index i of each row list, which matches the order in which the
            // provider renders values per column.
            var column = new GridViewDataColumn
            {
                Header = titles[i],
                DataMemberBinding = new Binding($"[{i}]"),
                Width = GridViewLength.Auto
            };

            this.DataGrid.Columns.Add(column);
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        ((PreviewViewModel)this.DataContext).OkCommand.Execute(null);
        this.Close();
    }
}
