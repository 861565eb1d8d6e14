/*
 * Presents the saved filters in a dialog. Each database or user filter is wrapped in a view model
 * exposing its formatted name, a group label and a delete action routed to the application's
 * FilterManager. FiltersViewModel fills one observable list with database filters first, then user
 * filters, groups it by the Group property for display, and offers commands to close the dialog
 * and remove the selected filter.
 */
using Belroto.Audit.Usage.Core.Catalog;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core.Filter
{
    public class DatabaseFilterViewModel : ViewModelBase, IFilterViewModel
    {
        public DatabaseFilterViewModel(DatabaseFilterBase filter)
        {
            this.filter = filter;
        }

        public string FormattedName => filter.FormattedName;

        public string Group => "Database";

        public async Task DeleteAsync()
        {
            await ((App)Application.Current).FilterManager.RemoveDatabaseFilterAsync(filter);
        }

        private DatabaseFilterBase filter;
    }

    public class UserFilterViewModel : ViewModelBase, IFilterViewModel
    {
        public UserFilterViewModel(UserFilterBase filter)
        {
            this.filter = filter;
        }

        public string FormattedName => filter.FormattedName;

        public string Group => "User";

        public async Task DeleteAsync()
        {
            await ((App)Application.Current).FilterManager.RemoveUserFilterAsync(filter);
        }

        private UserFilterBase filter;
    }

    class FiltersViewModel : ViewModelBase
    {
        public FiltersViewModel()
        {
            // Closing only raises CloseRequested; the hosting window decides what to do.
            CloseCommand = new DelegateCommand((param) => CloseRequested?.Invoke(this, EventArgs.Empty));
            RemoveFilterCommand = new DelegateCommand((param) => RemoveFilter());

            var filterMgr = ((App)Application.Current).FilterManager;

            Filters = [];
            foreach (var filter in filterMgr.DatabaseFilters)
                Filters.Add(new DatabaseFilterViewModel(filter));
            foreach (var filter in filterMgr.UserFilters)
                Filters.Add(new UserFilterViewModel(filter));

            // The grouping reads each item's Group string, so database filters fall under
            // "Database" and user filters under "User".
            GroupedFilters = new CollectionViewSource { Source = Filters };
            GroupedFilters.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        }

        public IFilterViewModel? SelectedFilter { get => selectedFilter; set { selectedFilter = value; OnPropertyChanged(nameof(SelectedFilter)); } }
        private IFilterViewModel? selectedFilter;

        public DelegateCommand CloseCommand { get; private set; }
        public DelegateCommand RemoveFilterCommand { get; private set; }

        public event EventHandler? CloseRequested;

        public ObservableCollection<IFilterViewModel> Filters { get; private set; }
        public CollectionViewSource GroupedFilters { get; private set; }

        /// <summary>
        /// Removes the filter from the FilterManager first, which also re-includes affected catalog
        /// items, then from the list, and moves the selection to a neighbour.
        /// </summary>
        private async void RemoveFilter()
        {
            if (SelectedFilter == null)
                return;
            await SelectedFilter.DeleteAsync();

            var selectedIndex = Filters.IndexOf(SelectedFilter);
            Filters.Remove(SelectedFilter);

            // With three items, removing index 1 selects the new index 1, the former third item;
            // removing index 2 leaves two items, so the last one is selected.
            if (Filters.Count == 0)
                SelectedFilter = null;
            else if (Filters.Count <= selectedIndex)
                SelectedFilter = Filters.Last();
            else
                SelectedFilter = Filters[selectedIndex];
        }
    }
}
