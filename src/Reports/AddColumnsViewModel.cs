/*
 * Holds the columns offered for adding and a bindable collection that starts empty and receives
 * the columns the user picks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Reports;
public class AddColumnsViewModel : ViewModelBase {
    public AddColumnsViewModel(List<ColumnViewModel> availableColumns) {
        AvailableColumns = availableColumns;
        // Only SelectedColumns is observable, so a bound list updates as picks change, while
        // AvailableColumns stays the list passed in.
        SelectedColumns = new ObservableCollection<ColumnViewModel>();
    }

    public List<ColumnViewModel> AvailableColumns { get; }
    public ObservableCollection<ColumnViewModel> SelectedColumns { get; }
}
