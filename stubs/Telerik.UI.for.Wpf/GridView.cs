// Stand-in for Telerik UI for WPF's RadGridView and its helpers (Telerik.Windows.Controls,
// Telerik.Windows.Controls.GridView) and for ObservableItemCollection (Telerik.Windows.Data).
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    /// <summary>A data grid whose columns are found by unique name and whose sorting is kept as sort descriptors.</summary>
    public class RadGridView : DataGrid
    {
        public static readonly DependencyProperty ShowGroupPanelProperty = DependencyProperty.Register(
            nameof(ShowGroupPanel), typeof(bool), typeof(RadGridView), new PropertyMetadata(true));

        private bool syncingSort;

        public RadGridView()
        {
            Columns = new GridViewColumnCollection(base.Columns);
            SortDescriptors.CollectionChanged += (_, _) => ApplySortDescriptors();
        }

        public new GridViewColumnCollection Columns { get; }

        /// <summary>The sorting, first key first; changing it sorts the grid, and sorting the grid changes it.</summary>
        public ObservableCollection<ColumnSortDescriptor> SortDescriptors { get; } = [];

        /// <summary>Kept only: this grid does not group.</summary>
        public bool ShowGroupPanel
        {
            get => (bool)GetValue(ShowGroupPanelProperty);
            set => SetValue(ShowGroupPanelProperty, value);
        }

        /// <summary>Raised after the user has sorted the grid.</summary>
        public event EventHandler<GridViewSortedEventArgs>? Sorted;

        /// <summary>The selected items (DataGrid keeps them in an ObservableCollection&lt;object&gt;); adding and removing selects.</summary>
        public new ObservableCollection<object> SelectedItems => (ObservableCollection<object>)base.SelectedItems;

        protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            base.OnSorting(eventArgs);

            syncingSort = true;
            SortDescriptors.Clear();
            foreach (var sort in Items.SortDescriptions)
            {
                if (Columns.OfType<GridViewDataColumn>().FirstOrDefault(column => column.SortMemberPath == sort.PropertyName) is { } column)
                    SortDescriptors.Add(new ColumnSortDescriptor { Column = column, SortDirection = sort.Direction });
            }
            syncingSort = false;

            Sorted?.Invoke(this, new GridViewSortedEventArgs());
        }

        protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            // Like the grid it stands in for, take changes to the items source from any thread: WPF hands them to this one.
            if (newValue != null)
                BindingOperations.EnableCollectionSynchronization(newValue, new object());
            ApplySortDescriptors();
        }

        private void ApplySortDescriptors()
        {
            if (syncingSort)
                return;

            Items.SortDescriptions.Clear();
            foreach (var column in Columns)
                column.SortDirection = null;
            foreach (var descriptor in SortDescriptors)
            {
                if (descriptor.Column is not { } column)
                    continue;
                column.SortDirection = descriptor.SortDirection;
                Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, descriptor.SortDirection));
            }
        }
    }

    /// <summary>The columns of a <see cref="RadGridView"/>, also found by unique name.</summary>
    public class GridViewColumnCollection : Collection<DataGridColumn>
    {
        internal GridViewColumnCollection(IList<DataGridColumn> columns) : base(columns)
        {
        }

        /// <summary>The column of that unique name, or null (unannotated, like the library it stands in for).</summary>
#nullable disable annotations
        public GridViewDataColumn this[string uniqueName] =>
            this.OfType<GridViewDataColumn>().FirstOrDefault(column => column.UniqueName == uniqueName);
#nullable restore annotations
    }

    /// <summary>A text column showing the data member it binds, or its cell template; its unique name defaults to that member's path.</summary>
    public class GridViewDataColumn : DataGridTextColumn
    {
        private string? uniqueName;

        public string UniqueName
        {
            get => uniqueName ?? (Binding as Binding)?.Path?.Path ?? "";
            set => uniqueName = value;
        }

        public BindingBase? DataMemberBinding
        {
            get => Binding;
            set => Binding = value;
        }

        /// <summary>When set, each cell shows its row's item through this template instead of as text.</summary>
        public DataTemplate? CellTemplate { get; set; }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate == null)
                return base.GenerateElement(cell, dataItem);

            var presenter = new ContentPresenter { ContentTemplate = CellTemplate };
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding());
            return presenter;
        }
    }

    public static class GridViewLength
    {
        public static DataGridLength Auto => DataGridLength.Auto;
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewRow : DataGridRow;

    public class ColumnSortDescriptor
    {
        public required GridViewDataColumn Column { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }

    public class GridViewSortedEventArgs : EventArgs;
}

namespace Telerik.Windows.Data
{
    /// <summary>An observable collection that can add many items at once.</summary>
    public class ObservableItemCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
                Add(item);
        }
    }
}
