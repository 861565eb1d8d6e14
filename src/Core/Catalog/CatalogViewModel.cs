/*
 * View models that wrap catalog Database and User records for display, showing names taken from
 * distinguished names either as the common name or in abbreviated form. CatalogViewModel starts
 * background loads of the database summaries and users, passing an Include selector, and exposes
 * them through NotifyTask. It keeps both lists in step with the catalog's DatabaseChanged and
 * UserChanged events. Full details for the selected database summary are loaded lazily. The filter
 * commands build database or user filters from the current selection and pass them to the
 * application's FilterManager.
 */
using System.Collections.ObjectModel;
using System.Windows;
using NodaTime;
using Nito.Mvvm;
using Belroto.Audit.Usage.Core.Filter;
using Belroto.Audit.Usage.Util;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core.Catalog;

/// <summary>
/// One ACL row: an access label paired with the entry's canonical name, which can be shown as a
/// common name or in abbreviated form.
/// </summary>
public class AclEntryViewModel
{
    #region Constructors

    public AclEntryViewModel(string access, string canonicalName)
    {
        this.canonicalName = canonicalName;
        Access = access;
    }

    #endregion

    #region Access

    public string Access { get; set; }

    /// <summary>
    /// These labels become the Access value of each entry built by DatabaseViewModel.BuildAcl.
    /// </summary>
    public const string DESIGNER = @"Designer";
    public const string MANAGER = @"Manager";
    public const string EDITOR = @"Editor";
    public const string AUTHOR = @"Author";
    public const string READER = @"Reader";
    public const string DEPOSITOR = @"Depositor";
    public const string NOACCESS = @"No Access";

    #endregion

    #region Name

    private string canonicalName;

    /// <summary>
    /// Recomputed on every read; the canonical name itself is never exposed.
    /// </summary>
    public string Name => NotesUtils.DnParse(canonicalName).CN;

    public string Abbr => NotesUtils.DnAbbreviate(canonicalName);

    #endregion
}

/// <summary>
/// Read-only projection of a fully loaded Database for the details pane. Dates are formatted
/// through CatalogViewModel.FormatInstant.
/// </summary>
public class DatabaseViewModel : ViewModelBase
{
    #region Constructor

    public DatabaseViewModel(Database database)
    {
        this.database = database;
        // Lazy defers splitting the ACL lists until Acl is first read, and then it reuses the
        // result.
        acl = new Lazy<List<AclEntryViewModel>>(BuildAcl);
    }

    #endregion
    #region Database

    private readonly Database database;

    public string Pathname => database.Pathname;
    public string? Title => database.Title;
    public string Server => NotesUtils.DnParse(database.Server).CN;
    public string AbbrServer => NotesUtils.DnAbbreviate(database.Server);
    public bool InCatalog => database.InCatalog;
    public string? LastCataloged => CatalogViewModel.FormatInstant(database.LastCataloged);

    public string DbType => database.DbType;
    /// <summary>
    /// A null admin server is turned into an empty string before it is parsed or abbreviated.
    /// </summary>
    public string DbAdminServer => NotesUtils.DnParse(database.DbAdminServer ?? "").CN;
    public string AbbrDbAdminServer => NotesUtils.DnAbbreviate(database.DbAdminServer ?? "");
    public long DbSize => database.DbSize;
    public double DbPercentUsed => database.DbPercentUsed;
    public string DbCreationDate => CatalogViewModel.FormatInstant(database.DbCreationDate);
    public string DbModifiedDate => CatalogViewModel.FormatInstant(database.DbModifiedDate);
    public int DbNumDocuments => database.DbNumDocuments;
    public bool DbListInCatalog => database.DbListInCatalog;
    /// <summary>
    /// Categories are stored tab-separated and shown comma-separated. For example, "A\tB" becomes
    /// "A,B".
    /// </summary>
    public string? Categories => database.Categories?.Replace("\t", @",");
    public bool DbMultiIndexing => database.DbMultiIndexing;
    public bool DbShowInDialog => database.DbShowInDialog;
    public string? DbTemplateName => database.DbTemplateName;
    public string? DbInheritTemplateName => database.DbInheritTemplateName;

    public int DbNumDesignDocuments => database.DbNumDesignDocuments;

    public string? DbDesignModified => CatalogViewModel.FormatInstant(database.DbDesignModified);

    public string ReplicaId => database.ReplicaId;

    /// <summary>
    /// The stored flag is a disabled flag, so it is inverted here.
    /// </summary>
    public bool RepEnabled => !database.RepDisabled;

    /// <summary>
    /// Only 1, 2 and 3 have labels; any other stored value, 0 included, shows as null.
    /// </summary>
    public string? RepPriority => database.RepPriority switch {
        1 => "Low",
        2 => "Medium",
        3 => "High",
        _ => null
    };

    public bool RepSendDel => database.RepSendDel;
    public bool RepSendTitleAndCatalog => database.RepSendTitleAndCatalog;
    #endregion

    #region Acl

    private readonly Lazy<List<AclEntryViewModel>> acl;
    public List<AclEntryViewModel> Acl => acl.Value;

    /// <summary>
    /// Entries are grouped by access level in a fixed order, from Manager down to No Access. Within
    /// each level they keep the order of their stored list.
    /// </summary>
    private List<AclEntryViewModel> BuildAcl()
    {
        var acl = new List<AclEntryViewModel>();

        AppendAcl(acl, AclEntryViewModel.MANAGER, database.ManagerList);
        AppendAcl(acl, AclEntryViewModel.DESIGNER, database.DesignerList);
        AppendAcl(acl, AclEntryViewModel.EDITOR, database.EditorList);
        AppendAcl(acl, AclEntryViewModel.AUTHOR, database.AuthorList);
        AppendAcl(acl, AclEntryViewModel.READER, database.ReaderList);
        AppendAcl(acl, AclEntryViewModel.DEPOSITOR, database.DepositorList);
        AppendAcl(acl, AclEntryViewModel.NOACCESS, database.NoAccessList);

        return acl;
    }

    private static void AppendAcl(List<AclEntryViewModel> acl, string access, string? entries)
    {
        // A null list adds nothing. Empty pieces left by doubled or trailing tabs are skipped.
        foreach (var entry in entries?.Split("\t") ?? [])
        {
            if (string.IsNullOrEmpty(entry))
                continue;

            // Only the text before the first "$%^" is kept as the name. For example,
            // "CN=A/O=B$%^x" keeps "CN=A/O=B".
            acl.Add(new AclEntryViewModel(access, entry.Split("$%^")[0]));
        }
    }

    #endregion
}

/// <summary>
/// Grid row for one user. It exposes the wrapped User so that filters and change events can reach
/// its full name and Id.
/// </summary>
public class UserViewModel
{
    #region Constructors

    public UserViewModel(User user)
    {
        this.user = user;
    }

    #endregion
    #region User

    private readonly User user;
    public User User => user;

    public string Name => NotesUtils.DnParse(user.Name).CN;
    public string Abbr => NotesUtils.DnAbbreviate(user.Name);
    public string? LastCataloged => CatalogViewModel.FormatInstant(user.LastCataloged);
    public bool IsServer => user.IsServer;

    #endregion
}

/// <summary>
/// Grid row for one database summary. The wrapped Database is used by the context menu, the filter
/// commands and change matching by Id.
/// </summary>
public class DatabaseSummaryViewModel : ViewModelBase
{
    #region Constructors

    public DatabaseSummaryViewModel(Database db)
    {
        database = db;
    }

    #endregion
    #region Notify

    /// <summary>
    /// A null property name signals that every property changed. OnDatabaseChanged uses it after
    /// the underlying record changes.
    /// </summary>
    public void OnPropertyChanged()
        => OnPropertyChanged(null);

    #endregion
    #region Database

    private Database database;
    public Database Database => database;

    #endregion
    public string Server => NotesUtils.DnParse(database.Server).CN;
    public string Abbr => NotesUtils.DnAbbreviate(database.Server);
    public string Pathname => database.Pathname;
    public bool InCatalog => database.InCatalog;
    public string? Title => database.Title;

    /// <summary>
    /// Picks the later of the data and design modification instants, or whichever one is present,
    /// or null if both are missing, and takes its UTC date. For example, data modified on 10 March
    /// and design on 12 March gives 12 March.
    /// </summary>
    public LocalDate? LastModified =>
            ((database.DbDesignModified != null && database.DbModifiedDate != null)
                ? (database.DbModifiedDate < database.DbDesignModified ? database.DbDesignModified : database.DbModifiedDate)
                : (database.DbModifiedDate ?? database.DbDesignModified))
            ?.InUtc().Date;
}

public class CatalogViewModel : ViewModelBase
{
    /// <summary>
    /// Null stays null. Otherwise the instant is converted to local time in the system default zone
    /// and formatted with the "g" pattern and a null format provider.
    /// </summary>
    public static string? FormatInstant(Instant? instant)
    {
        if (instant == null) return null;
        return instant.Value
            .InZone(DateTimeZoneProviders.Tzdb.GetSystemDefault())
            .LocalDateTime
            .ToString("g", null);
    }

    #region Sorting

    /// <summary>
    /// Sort descriptors for the two grids. The constructor seeds them with Pathname ascending and
    /// Name ascending.
    /// </summary>
    public ObservableCollection<GridSortInfo> DatabaseSort { get; } = new();
    public ObservableCollection<GridSortInfo> UserSort { get; } = new();

    #endregion
    #region Constructor

    private readonly Data data;

    /// <summary>
    /// The event handlers are attached here and both loads start on the thread pool. A change that
    /// arrives while a list's Result is still null is dropped by the ?. operators in the handlers.
    /// The initial Lazy returns null because nothing is selected yet.
    /// </summary>
    public CatalogViewModel(Data data)
    {
        this.data = data;
        data.Catalog.DatabaseChanged += OnDatabaseChanged;
        data.Catalog.UserChanged += OnUserChanged;
        selectedDatabase = new(LoadDatabase);
        Databases = NotifyTask.Create(Task.Run(GetDatabaseSummariesAsync));
        Users = NotifyTask.Create(Task.Run(GetUsersAsync));
        // Each command ignores its parameter and acts on the current selection.
        DbFilterCommand = new(async param => await DbFilterAsync());
        DbPathFilterCommand = new(async param => await DbPathFilterAsync());
        DbReplicaFilterCommand = new(async param => await DbReplicaFilterAsync());
        DbTemplateFilterCommand = new(async param => await DbTemplateFilterAsync());
        UserFilterCommand = new(async _ => await UserFilterAsync());
        DatabaseSort.Add(new GridSortInfo{ColumnUniqueName = "Pathname", SortDirection = System.ComponentModel.ListSortDirection.Ascending});
        UserSort.Add(new GridSortInfo { ColumnUniqueName = "Name", SortDirection = System.ComponentModel.ListSortDirection.Ascending });
    }

    #endregion
    #region Lists

    public NotifyTask<ObservableCollection<DatabaseSummaryViewModel>?> Databases { get; private set; }
    public NotifyTask<ObservableCollection<UserViewModel>?> Users { get; private set; }

    #endregion
    #region Database details

    private DatabaseSummaryViewModel? selectedDatabaseSummary;

    public DatabaseSummaryViewModel? SelectedDatabaseSummary
    {
        get { return selectedDatabaseSummary; }
        set
        {
            // Setting the same summary again does nothing, so the loaded details are kept.
            if (value == selectedDatabaseSummary) return;
            selectedDatabaseSummary = value;
            // A fresh Lazy makes the next read of SelectedDatabase query the store for the new
            // summary. Both properties are announced so that bindings re-read them.
            selectedDatabase = new(LoadDatabase);
            OnPropertyChanged(nameof(SelectedDatabaseSummary));
            OnPropertyChanged(nameof(SelectedDatabase));
        }
    }

    private UserViewModel? selectedUser;

    public UserViewModel? SelectedUser
    {
        get { return selectedUser; }
        set
        {
            if (value == selectedUser) return;
            selectedUser = value;
            OnPropertyChanged(nameof(SelectedUser));
        }
    }

    private Lazy<DatabaseViewModel?> selectedDatabase;
    /// <summary>
    /// The first read after a selection change loads synchronously on the calling thread, inside
    /// its own session.
    /// </summary>
    public DatabaseViewModel? SelectedDatabase => selectedDatabase.Value;

    #endregion
    #region Commands

    public DelegateCommand DbFilterCommand { get; private set; }
    public DelegateCommand DbPathFilterCommand { get; private set; }
    public DelegateCommand DbReplicaFilterCommand { get; private set; }
    public DelegateCommand DbTemplateFilterCommand { get; private set; }
    public DelegateCommand UserFilterCommand { get; private set; }

    private async Task<ObservableCollection<DatabaseSummaryViewModel>?> GetDatabaseSummariesAsync()
    {
        // Each load opens its own session, which is disposed when the load finishes. The
        // collection is filled off the UI thread, and bindings see it only once the task
        // completes.
        await using var session = data.BeginSession();
        var answer = new ObservableCollection<DatabaseSummaryViewModel>();
        await foreach (var database in data.Catalog.GetDatabasesAsync(session, db => db.Include).ConfigureAwait(false))
            answer.Add(new(database));
        return answer;
    }

    private async Task<ObservableCollection<UserViewModel>?> GetUsersAsync()
    {
        await using var session = data.BeginSession();
        var answer = new ObservableCollection<UserViewModel>();
        await foreach (var user in data.Catalog.GetUsersAsync(session, u => u.Include).ConfigureAwait(false))
            answer.Add(new(user));
        return answer;
    }

    /// <summary>
    /// Returns null when nothing is selected or when no record with the summary's Id is found.
    /// </summary>
    private DatabaseViewModel? LoadDatabase()
    {
        if (SelectedDatabaseSummary == null)
            return null;

        using var session = data.BeginSession();
        var database = data.Catalog.GetDatabase(session, SelectedDatabaseSummary.Database.Id);
        if (database == null)
            return null;

        return new DatabaseViewModel(database);
    }

    private async Task DbFilterAsync()
    {
        if (SelectedDatabaseSummary == null)
            return;

        // Matches the raw server name, not the common name shown in the menu header.
        await AddDbFilterAsync(new DatabaseServerPathFilter
        {
            Path = SelectedDatabaseSummary.Database.Pathname,
            Server = SelectedDatabaseSummary.Database.Server
        });
    }

    private async Task DbPathFilterAsync()
    {
        if (SelectedDatabaseSummary == null)
            return;

        await AddDbFilterAsync(new DatabasePathFilter
        {
            Path = SelectedDatabaseSummary.Database.Pathname
        });
    }

    private async Task DbReplicaFilterAsync()
    {
        if (SelectedDatabaseSummary == null)
            return;

        // A database without a replica id adds no filter, even though its menu item is shown.
        if (string.IsNullOrEmpty(SelectedDatabaseSummary.Database.ReplicaId))
            return;

        await AddDbFilterAsync(new DatabaseReplicaIdFilter
        {
            ReplicaId = SelectedDatabaseSummary.Database.ReplicaId
        });
    }

    private async Task DbTemplateFilterAsync()
    {
        if (SelectedDatabaseSummary == null)
            return;

        // The database's own template takes precedence over the inherited one, as in the menu
        // header. For example, an empty DbTemplateName with DbInheritTemplateName "T" filters on
        // "T". If both are empty, nothing is added.
        var template = SelectedDatabaseSummary.Database.DbTemplateName;
        if (string.IsNullOrEmpty(template))
            template = SelectedDatabaseSummary.Database.DbInheritTemplateName;

        if (string.IsNullOrEmpty(template))
            return;

        await AddDbFilterAsync(new DatabaseInheritsFilter
        {
            Inherits = template
        });
    }

    private async Task UserFilterAsync()
    {
        if (SelectedUser == null)
            return;

        // Uses the user's full stored name, not the common name shown in the header.
        UserFilterBase filter = new UserNameFilter
        {
            Name = SelectedUser.User.Name
        };

        await ((App)Application.Current).FilterManager
            .AddUserFilterAsync(filter);
    }

    /// <summary>
    /// Depends on Application.Current being an App instance.
    /// </summary>
    private static async Task AddDbFilterAsync(DatabaseFilterBase filter)
    {
        await ((App)Application.Current).FilterManager
            .AddDatabaseFilterAsync(filter);
    }

    #endregion
    #region Notifications

    /// <summary>
    /// Finds the row by Id. An included record that is not in the list is added. If a different
    /// Database instance arrives, its row is replaced at the same index, and the row then announces
    /// all properties changed. A record that is no longer included has its row removed.
    /// </summary>
    private void OnDatabaseChanged(object? sender, DatabaseChangedEventArgs e)
    {
        var summary = Databases.Result?.FirstOrDefault(x => x.Database.Id == e.Database.Id);
        if (e.Database.Include)
        {
            if (summary == null)
                Databases.Result?.Add(new(e.Database));
            else
            {
                if (!ReferenceEquals(summary.Database, e.Database))
                {
                    var index = Databases.Result.IndexOf(summary);
                    // The replacement happens only if the row is still in the collection.
                    if (0 <= index)
                    {
                        summary = new(e.Database);
                        Databases.Result[index] = summary;
                    }
                }

                summary.OnPropertyChanged();
            }
        }
        else if (summary != null)
        {
            Databases.Result.Remove(summary);
        }
    }

    /// <summary>
    /// Mirrors OnDatabaseChanged, except that no change is announced. When the same User instance
    /// arrives again, the row is left untouched.
    /// </summary>
    private void OnUserChanged(object? sender, UserChangedEventArgs e)
    {
        var summary = Users.Result?.FirstOrDefault(x => x.User.Id == e.User.Id);
        if (e.User.Include)
        {
            if (summary == null)
                Users.Result?.Add(new(e.User));
            else
            {
                if (!ReferenceEquals(summary.User, e.User))
                {
                    var index = Users.Result.IndexOf(summary);
                    if (0 <= index)
                    {
                        summary = new(e.User);
                        Users.Result[index] = summary;
                    }
                }
            }
        }
        else if (summary != null)
        {
            Users.Result.Remove(summary);
        }
    }

    #endregion
}
