using System;
using System.Linq;
using Belroto.Audit.Usage.Util;
using System.ComponentModel;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core.Usage
{
    /// <summary>
    /// Usage view top-level control
    /// </summary>
    public partial class UsageView : UserControl
    {
        /// <summary>
        /// Construct an instance
        /// </summary>
        public UsageView()
        {
            InitializeComponent();
            // Applies the busy indicator's template right away rather than waiting for the first
            // layout pass.
            DatabaseBusyIndicator.ApplyTemplate();
        }

        private void UsageView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Layouts are restored on Loaded and saved on Unloaded. The keys must match between
            // load and save for each docking control.
            DatabaseDocking.LoadLayout("UsageDatabaseLayout");
            UserDocking.LoadLayout("UsageUserLayout");
        }

        private void UsageView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DatabaseDocking.SaveLayout("UsageDatabaseLayout");
            UserDocking.SaveLayout("UsageUserLayout");
        }

        private void UsageDatabaseView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click on a row reopens the details pane if it was closed. Otherwise it does
            // nothing.
            if (DatabaseDetailsPane.IsHidden)
                DatabaseDetailsPane.IsHidden = false;
        }

        private void UsageUserView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (UserDetailsPane.IsHidden)
                UserDetailsPane.IsHidden = false;
        }
    }

    /// <summary>
    /// Database summary view model
    /// </summary>
    public class DatabaseSummaryViewModel : ViewModelBase
    {
        private readonly DatabaseSummary model;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public DatabaseSummaryViewModel(DatabaseSummary databaseSummary)
        {
            model = databaseSummary;
        }

        /// <summary>
        /// Exposed internally so the detail query can receive the underlying summary and the change
        /// handlers can match rows by Id.
        /// </summary>
        internal DatabaseSummary Model => model;

        /// <summary>
        /// Database path name
        /// </summary>
        public string Pathname => model.Pathname;

        /// <summary>
        /// Server CN property
        /// </summary>
        public string Server => model.Server.DnParse().CN;

        /// <summary>
        /// Server abbreviated name for short display
        /// </summary>
        public string Abbr => model.Server.DnAbbreviate();

        /// <summary>
        /// Title property
        /// </summary>
        public string Title => model.Title ?? "Unnamed";

        /// <summary>
        /// This view model's total count
        /// </summary>
        public long TotalCount => model.Count + model.WebCount;

        /// <summary>
        /// This view model's count
        /// </summary>
        public long Count => model.Count;

        /// <summary>
        /// This vide model's web count
        /// </summary>
        public long WebCount => model.WebCount;

        /// <summary>
        /// This view model's unique days
        /// </summary>
        public int UniqueDays => model.UniqueDays;

        /// <summary>
        /// This view model's unique users
        /// </summary>
        public int UniqueUsers => model.UniqueUsers;

        /// <summary>
        /// This view model's last used
        /// </summary>
        public NodaTime.LocalDate? LastUsed => model.LastUsed;
    }

    /// <summary>
    /// Database view model
    /// </summary>
    public class DatabaseViewModel : ViewModelBase
    {
        private readonly Database model;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public DatabaseViewModel(Database database)
        {
            model = database;
        }

        /// <summary>
        /// User count
        /// </summary>
        public long Count => model.DatabaseSummary.Count;

        /// <summary>
        /// Web count
        /// </summary>
        public long WebCount => model.DatabaseSummary.WebCount;

        /// <summary>
        /// Total count
        /// </summary>
        public long TotalCount => Count + WebCount;

        /// <summary>
        /// Unique days with successful nENABLED-type logins
        /// </summary>
        public int UniqueDays => model.DatabaseSummary.UniqueDays;

        /// <summary>
        /// Last-used date
        /// </summary>
        public NodaTime.LocalDate? LastUsed => model.DatabaseSummary.LastUsed;

        /// <summary>
        /// Agent run count
        /// </summary>
        public long AgentCount => model.AgentCount;

        /// <summary>
        /// Unique number of days an agent had run
        /// </summary>
        public int AgentUniqueDays => model.AgentUniqueDays;

        /// <summary>
        /// Server count
        /// </summary>
        public long ServerCount => model.ServerCount;

        /// <summary>
        /// Unique number of days a server task had run
        /// </summary>
        public int ServerUniqueDays => model.ServerUniqueDays;

        /// <summary>
        /// User access list
        /// </summary>
        public System.Collections.Generic.List<DatabaseUserCountViewModel> Users => model?.Users?
            .Select(x => new DatabaseUserCountViewModel(x))
            .ToList();

        /// <summary>
        /// Agent run list
        /// </summary>
        public System.Collections.Generic.List<DatabaseAgentCountViewModel> Agents => model?.Agents?
            .Select(x => new DatabaseAgentCountViewModel(x))
            .ToList();

        /// <summary>
        /// Day access list
        /// </summary>
        public System.Collections.Generic.List<DatabaseDayCount> Days => model.Days;

        /// <summary>
        /// The day access chart's label interval
        /// </summary>
        public int LabelInterval => Days != null ? Math.Max(Days.Count / 5, 1) : 1;
    }

    /// <summary>
    /// User summary view model
    /// </summary>
    public class UserSummaryViewModel
    {
        private readonly UserSummary model;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public UserSummaryViewModel(UserSummary userSummary)
        {
            model = userSummary;
        }

        internal UserSummary Model => model;

        /// <summary>
        /// This view model's total count
        /// </summary>
        public long TotalCount => model.TotalCount;

        /// <summary>
        /// Username property
        /// </summary>
        public string Name => model.Name.DnParse().CN;

        /// <summary>
        /// Username abbreviated for short display
        /// </summary>
        public string Abbr => model.Name.DnAbbreviate();

        /// <summary>
        /// This view model's distinct servers accessed
        /// </summary>
        public int DistinctServers => model.DistinctServers;

        /// <summary>
        /// This view model's last used
        /// </summary>
        public NodaTime.LocalDate? LastUsed => model.LastUsed;
    }

    /// <summary>
    /// User view model
    /// </summary>
    public class UserViewModel
    {
        private readonly User model;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public UserViewModel(User user)
        {
            model = user;
        }

        /// <summary>
        /// Username for display
        /// </summary>
        public string Name => model.UserSummary.Name.DnParse().CN;

        /// <summary>
        /// Username abbreviated for short display
        /// </summary>
        public string Abbr => model.UserSummary.Name.DnAbbreviate();

        /// <summary>
        /// Total count
        /// </summary>
        public long TotalCount => model.UserSummary.TotalCount;

        /// <summary>
        /// Last-used date
        /// </summary>
        public NodaTime.LocalDate? LastUsed => model.UserSummary.LastUsed;

        /// <summary>
        /// Database access list
        /// </summary>
        public System.Collections.Generic.List<UserDatabaseCountViewModel> Databases => model.Databases?
            .Select(x => new UserDatabaseCountViewModel(x))
            .ToList();

        /// <summary>
        /// Server access list
        /// </summary>
        public System.Collections.Generic.List<UserServerCountViewModel> Servers => model.Servers?
            .Select(x => new UserServerCountViewModel(x))
            .ToList();
    }

    /// <summary>
    /// Database user count view model
    /// </summary>
    public class DatabaseUserCountViewModel
    {
        private readonly DatabaseUserCount model;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public DatabaseUserCountViewModel(DatabaseUserCount duc)
        {
            model = duc;
        }

        /// <summary>
        /// Username
        /// </summary>
        public string Name => model.Name.DnParse().CN;

        /// <summary>
        /// Username abbreviated for short display
        /// </summary>
        public string Abbr => model.Name.DnAbbreviate();

        /// <summary>
        /// User count
        /// </summary>
        public long Count => model.Count;

        /// <summary>
        /// Web count
        /// </summary>
        public long WebCount => model.WebCount;

        /// <summary>
        /// Total count
        /// </summary>
        public long TotalCount => model.Count + model.WebCount;

        /// <summary>
        /// Last-used date
        /// </summary>
        public NodaTime.LocalDate LastUsed => model.LastUsed;
    }

    /// <summary>
    /// Database agent count view model
    /// </summary>
    public class DatabaseAgentCountViewModel
    {
        private readonly DatabaseAgentCount model;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public DatabaseAgentCountViewModel(DatabaseAgentCount dac)
        {
            model = dac;
        }

        /// <summary>
        /// Agent name
        /// </summary>
        public string Name => model.Name;

        /// <summary>
        /// Run count
        /// </summary>
        public long Count => model.Count;
    }

    /// <summary>
    /// User database count view model
    /// </summary>
    public class UserDatabaseCountViewModel
    {
        private readonly UserDatabaseCount model;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public UserDatabaseCountViewModel(UserDatabaseCount udc)
        {
            model = udc;
        }

        /// <summary>
        /// Pathname
        /// </summary>
        public string Pathname => model.Pathname;

        /// <summary>
        /// Server for display
        /// </summary>
        public string Server => model.Server.DnParse().CN;

        /// <summary>
        /// Server abbreviated for short display
        /// </summary>
        public string Abbr => model.Server.DnAbbreviate();

        /// <summary>
        /// User count
        /// </summary>
        public long Count => model.Count;

        /// <summary>
        /// Web count
        /// </summary>
        public long WebCount => model.WebCount;

        /// <summary>
        /// Total count
        /// </summary>
        public long TotalCount => model.Count + model.WebCount;

        /// <summary>
        /// Last-used date
        /// </summary>
        public NodaTime.LocalDate LastUsed => model.LastUsed;
    }

    /// <summary>
    /// User server access count view model
    /// </summary>
    public class UserServerCountViewModel
    {
        private readonly UserServerCount model;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public UserServerCountViewModel(UserServerCount usc)
        {
            model = usc;
        }

        /// <summary>
        /// Server for display
        /// </summary>
        public string Server => model.Server.DnParse().CN;

        /// <summary>
        /// Server abbreviated for short display
        /// </summary>
        public string Abbr => model.Server.DnAbbreviate();

        /// <summary>
        /// User count
        /// </summary>
        public long Count => model.Count;

        /// <summary>
        /// Web count
        /// </summary>
        public long WebCount => model.WebCount;

        /// <summary>
        /// Total count
        /// </summary>
        public long TotalCount => model.Count + model.WebCount;

        /// <summary>
        /// Last-used date
        /// </summary>
        public NodaTime.LocalDate LastUsed => model.LastUsed;
    }

    /// <summary>
    /// Usage view model
    /// </summary>
    public class UsageViewModel : ViewModelBase
    {
        private readonly Data data;

        private DatabaseSummaryViewModel selectedDatabaseSummary;
        private Lazy<DatabaseViewModel> selectedDatabase;

        private UserSummaryViewModel selectedUserSummary;
        private Lazy<UserViewModel> selectedUser;

        private bool databaseRecalcNeeded;
        private bool userRecalcNeeded;

        /// <summary>
        /// Construct an instance
        /// </summary>
        public UsageViewModel(Data data)
        {
            this.data = data;
            // Nothing is selected yet, so the first read of either value gives null without
            // opening a session.
            selectedDatabase = new Lazy<DatabaseViewModel>(LoadDatabase);
            selectedUser = new Lazy<UserViewModel>(LoadUser);

            data.Catalog.DatabaseChanged += OnDatabaseChanged;
            data.Catalog.UserChanged += OnUserChanged;
            data.Usage.UsageChanged += OnUsageChanged;

            DatabaseRecalcCommand = new DelegateCommand(param => DatabaseRecalc());
            UserRecalcCommand = new DelegateCommand(param => UserRecalc());

            // The unique name must match the grid column's UniqueName, or the default descending
            // sort by total is not applied.
            DatabaseSort.Add(new GridSortInfo()
            {
                ColumnUniqueName = "TotalCount",
                SortDirection = ListSortDirection.Descending
            });

            UserSort.Add(new GridSortInfo()
            {
                ColumnUniqueName = "TotalCount",
                SortDirection = ListSortDirection.Descending
            });

            // Both grids start loading as soon as the view model is created. This also assigns
            // Databases and Users before the constructor returns.
            DatabaseRecalc();
            UserRecalc();
        }

        /// <summary>
        /// Databases accessed
        /// </summary>
        public Nito.Mvvm.NotifyTask<System.Collections.ObjectModel.ObservableCollection<DatabaseSummaryViewModel>> Databases { get; private set; }

        /// <summary>
        /// Users accessing Databases
        /// </summary>
        public Nito.Mvvm.NotifyTask<System.Collections.ObjectModel.ObservableCollection<UserSummaryViewModel>> Users { get; private set; }

        /// <summary>
        /// Database sort order
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<GridSortInfo> DatabaseSort { get; } = [];

        /// <summary>
        /// User sort order
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<GridSortInfo> UserSort { get; } = [];

        /// <summary>
        /// Indicates the database view needs recalculation to account for new data
        /// </summary>
        public bool DatabaseRecalcNeeded
        {
            get => databaseRecalcNeeded;
            set
            {
                // Notification is raised only on an actual change. Repeated events therefore cause
                // no extra binding updates.
                if (value != databaseRecalcNeeded)
                {
                    databaseRecalcNeeded = value;
                    OnPropertyChanged(nameof(DatabaseRecalcNeeded));
                }
            }
        }

        /// <summary>
        /// Recalculate the database grid
        /// </summary>
        public DelegateCommand DatabaseRecalcCommand { get; private set; }

        /// <summary>
        /// Indicates the user view needs recalculation to account for new data
        /// </summary>
        public bool UserRecalcNeeded
        {
            get => userRecalcNeeded;
            set
            {
                if (value != userRecalcNeeded)
                {
                    userRecalcNeeded = value;
                    OnPropertyChanged(nameof(UserRecalcNeeded));
                }
            }
        }

        /// <summary>
        /// Recalculate the user grid
        /// </summary>
        public DelegateCommand UserRecalcCommand { get; private set; }

        /// <summary>
        /// Selected database summary view model
        /// </summary>
        public DatabaseSummaryViewModel SelectedDatabaseSummary
        {
            get => selectedDatabaseSummary;
            set
            {
                // The comparison is by reference. Selecting the same summary instance again keeps
                // the cached detail and raises no events.
                if (value != selectedDatabaseSummary)
                {
                    selectedDatabaseSummary = value;
                    // A fresh Lazy drops the cached detail for the previous selection. The detail
                    // is then loaded synchronously on the first read of SelectedDatabase, and that
                    // read reads SelectedDatabaseSummary at that time.
                    selectedDatabase = new Lazy<DatabaseViewModel>(LoadDatabase);

                    OnPropertyChanged(nameof(SelectedDatabaseSummary));
                    // Bindings re-read SelectedDatabase on this notification, which triggers the
                    // lazy load.
                    OnPropertyChanged(nameof(SelectedDatabase));
                }
            }
        }

        /// <summary>
        /// Selected user summary view model
        /// </summary>
        public UserSummaryViewModel SelectedUserSummary
        {
            get => selectedUserSummary;
            set
            {
                if (value != selectedUserSummary)
                {
                    selectedUserSummary = value;
                    // Same reset and lazy reload as for the database selection.
                    selectedUser = new Lazy<UserViewModel>(LoadUser);

                    OnPropertyChanged(nameof(SelectedUserSummary));
                    OnPropertyChanged(nameof(SelectedUser));
                }
            }
        }

        /// <summary>
        /// Database view model
        /// </summary>
        public DatabaseViewModel SelectedDatabase => selectedDatabase.Value;

        /// <summary>
        /// User view model
        /// </summary>
        public UserViewModel SelectedUser => selectedUser.Value;

        private DatabaseViewModel LoadDatabase()
        {
            // With no selection no session is opened. The details pane then binds to null.
            if (SelectedDatabaseSummary == null)
                return null;

            // The session is disposed when the method returns, after GetDatabase has been called.
            // Null from the query also yields a null view model.
            using var session = data.BeginSession();
            var database = Usage.GetDatabase(session, SelectedDatabaseSummary.Model);

            return (database == null) ? null : new DatabaseViewModel(database);
        }

        private UserViewModel LoadUser()
        {
            if (SelectedUserSummary == null)
                return null;

            using var session = data.BeginSession();
            var user = Usage.GetUser(session, SelectedUserSummary.Model);

            return (user == null) ? null : new UserViewModel(user);
        }

        private async System.Threading.Tasks.Task<System.Collections.ObjectModel.ObservableCollection<DatabaseSummaryViewModel>> GetDatabaseSummariesAsync()
        {
            // The Select below is deferred. The loop enumerates it before the session is disposed
            // at method exit.
            await using var session = data.BeginSession();
            var result = (await data.Usage.GetDatabaseSummariesAsync(session))
                .Select(d => new DatabaseSummaryViewModel(d));

            // The collection is filled inside the background task. It only reaches the UI through
            // NotifyTask.Result.
            var results = new System.Collections.ObjectModel.ObservableCollection<DatabaseSummaryViewModel>();
            foreach (var r in result)
                results.Add(r);

            return results;
        }

        private async System.Threading.Tasks.Task<System.Collections.ObjectModel.ObservableCollection<UserSummaryViewModel>> GetUserSummariesAsync()
        {
            await using var session = data.BeginSession();
            var results = new System.Collections.ObjectModel.ObservableCollection<UserSummaryViewModel>();

            // The summaries are wrapped and added while the session is still open.
            foreach (var u in (await data.Usage.GetUserSummariesAsync(session)).Select(u => new UserSummaryViewModel(u)))
                results.Add(u);

            return results;
        }

        private void OnDatabaseChanged(object sender, Catalog.DatabaseChangedEventArgs e)
        {
            // Only a whole-object change (null property name) or a change to Include affects the
            // grids. Edits to any other database property are ignored here.
            if (!(e.PropertyName == null || e.PropertyName == nameof(e.Database.Include)))
                return;

            // A newly included database cannot be added in place because it has no summary row
            // yet. Both grids are only flagged, and nothing reloads until a recalc command runs.
            if (e.Database.Include)
            {
                DatabaseRecalcNeeded = true;
                UserRecalcNeeded = true;
                return;
            }

            // Excluding a database is applied in place: its row is removed from the loaded list
            // instead of reloading everything. Result is null while the load is still running or
            // has failed, and then nothing is removed. The user grid is still flagged, because
            // removing a row here does not update the user summaries.
            var db = Databases.Result?.FirstOrDefault(x => x.Model.Id == e.Database.Id);
            if (db is not null)
                _ = Databases.Result.Remove(db);

            UserRecalcNeeded = true;
        }

        private void OnUserChanged(object sender, Catalog.UserChangedEventArgs e)
        {
            if (!(e.PropertyName == null || e.PropertyName == nameof(e.User.Include)))
                return;

            if (e.User.Include)
            {
                DatabaseRecalcNeeded = true;
                UserRecalcNeeded = true;
                return;
            }

            // Same in-place removal as for databases. It is skipped when Users has no result yet,
            // so a pending load may still include the excluded user.
            var user = Users.Result?.FirstOrDefault(x => x.Model.Id == e.User.Id);
            if (user != null)
                _ = Users.Result.Remove(user);

            // The user list is already updated in place, so only the database grid needs a reload.
            DatabaseRecalcNeeded = true;
        }

        /// <summary>
        /// Any usage change only flags both grids. A reload waits for the recalc commands.
        /// </summary>
        private void OnUsageChanged(object sender, EventArgs e)
        {
            DatabaseRecalcNeeded = true;
            UserRecalcNeeded = true;
        }

        /// <summary>
        /// The constructor calls this method, so the attribute lets the compiler treat Databases as
        /// assigned once construction finishes.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Databases))]
        private void DatabaseRecalc()
        {
            // The flag is cleared before the load starts. Any change event that arrives while the
            // task runs sets it again, so that change is not lost.
            DatabaseRecalcNeeded = false;
            // Task.Run moves the query off the calling thread. NotifyTask exposes completion,
            // fault and Result for binding. A new NotifyTask replaces the old one, and the old
            // task is not cancelled.
            Databases = Nito.Mvvm.NotifyTask.Create(System.Threading.Tasks.Task.Run(GetDatabaseSummariesAsync));

            // Databases is an auto-property with no change notification, so bindings only see the
            // new task after this call.
            OnPropertyChanged(nameof(Databases));
        }

        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Users))]
        private void UserRecalc()
        {
            UserRecalcNeeded = false;
            Users = Nito.Mvvm.NotifyTask.Create(System.Threading.Tasks.Task.Run(GetUserSummariesAsync));

            OnPropertyChanged(nameof(Users));
        }
    }
}
