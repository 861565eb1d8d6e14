/*
 * Wraps one IColumn for binding, exposing its title and category read-only and letting the view
 * change its sort.
 */
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Reports;
public class ColumnViewModel : ViewModelBase {
    private IColumn column;

    public ColumnViewModel(IColumn column) {
        this.column = column;
    }

    public IColumn Column { get => column; }
    public string Title { get => column.Title; }
    public string Category { get => column.Category; }
    public ColumnSort ColumnSort {
        get => column.ColumnSort;
        set {
            // Writes through to the wrapped column and raises a change notice only when the sort
            // actually differs.
            if(column.ColumnSort != value) {
                column.ColumnSort = value;
                OnPropertyChanged(nameof(ColumnSort));
            }
        }
    }
}
