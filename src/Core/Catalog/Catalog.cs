/*
 * Finds, creates and lists Database, User and Agent rows through the EF Core context of a
 * DbSession, and forwards property changes on returned Database and User objects as Catalog-level
 * DatabaseChanged and UserChanged events. Every method casts the IDbSession to DbSession, so any
 * other implementation throws InvalidCastException. The get-or-create methods query first, and
 * only insert and save when nothing matched. Newly created rows raise a change event with a null
 * property name before they are returned. MarkDeletedDatabasesAsync only changes tracked entities
 * and leaves saving to the caller.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Core.Catalog;

public class Catalog {
    public event EventHandler<DatabaseChangedEventArgs>? DatabaseChanged;
    public event EventHandler<UserChangedEventArgs>? UserChanged;

    public Database? GetDatabase(IDbSession session, int id) {
        var usageDbContext = ((DbSession) session).UsageDbContext;
        var db = usageDbContext.Databases.Where(x => x.Id == id).FirstOrDefault();
        return AttachHandler(db);
    }

    public async Task<Database?> GetDatabaseAsync(IDbSession session, int id) {
        var db = await ((DbSession) session).UsageDbContext.Databases.Where(x => x.Id == id)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
        return AttachHandler(db);
    }

    public async Task<Database?> GetDatabaseAsync(IDbSession session, string server, string path) {
        var usageDbContext = ((DbSession) session).UsageDbContext;
        // Normalizing here makes the lookup match paths that were stored in normalized form by
        // CreateDatabaseAsync.
        path = NotesUtils.NormalizeDbPath(path);
        var db = await usageDbContext.Databases.Where(x => x.Server == server && x.Pathname == path)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
        return AttachHandler(db);
    }

    public async Task<Database> GetDatabaseCreateAsync
        (IDbSession session, string server, string path) {
        // The normalized path is the one passed on to CreateDatabaseAsync, so a newly created row
        // stores the normalized form.
        path = NotesUtils.NormalizeDbPath(path);
        var db = await GetDatabaseAsync(session, server, path).ConfigureAwait(false);
        return db ?? await CreateDatabaseAsync(session, server, path).ConfigureAwait(false);
    }

    /// <summary>
    /// serverPredicate is an expression that EF Core translates into the query. clientPredicate
    /// runs in memory on each row after it is loaded, so it can use logic that cannot be
    /// translated.
    /// </summary>
    public async IAsyncEnumerable<Database> GetDatabasesAsync
        (IDbSession session, Expression<Func<Database, bool>>? serverPredicate = null,
         Func<Database, bool>? clientPredicate = null) {
        var q = ((DbSession) session).UsageDbContext.Databases.AsQueryable();
        if (serverPredicate != null) {
            q = q.Where(serverPredicate);
        }

        // The enumerator is driven by hand so that the finally block disposes it, even when the
        // consumer stops iterating early. ConfigureAwait(false) applies to both MoveNextAsync and
        // DisposeAsync.
        var enumerator = q.AsAsyncEnumerable().ConfigureAwait(false).GetAsyncEnumerator();
        try {
            while (await enumerator.MoveNextAsync()) {
                var db = enumerator.Current;
                if ((clientPredicate == null) || clientPredicate(db)) {
                    // Only the yielded rows get the handler. Rows rejected by clientPredicate
                    // raise no events.
                    AttachHandler(db);
                    yield return db;
                }
            }
        } finally {
            await enumerator.DisposeAsync();
        }
    }

    public async Task<User?> GetUserAsync(IDbSession session, string name) {
        var user = await ((DbSession) session).UsageDbContext.Users.Where(x => x.Name == name)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
        return AttachHandler(user);
    }

    public async Task<User> GetUserCreateAsync(IDbSession session, string name) {
        var user = await GetUserAsync(session, name).ConfigureAwait(false);
        return user ?? await CreateUserAsync(session, name).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<User> GetUsersAsync
        (IDbSession session, Expression<Func<User, bool>>? serverPredicate = null,
         Func<User, bool>? clientPredicate = null) {
        var q = ((DbSession) session).UsageDbContext.Users.AsQueryable();
        if (serverPredicate != null) {
            q = q.Where(serverPredicate);
        }

        var enumerator = q.AsAsyncEnumerable().ConfigureAwait(false).GetAsyncEnumerator();
        try {
            while (await enumerator.MoveNextAsync()) {
                var user = enumerator.Current;
                if ((clientPredicate == null) || clientPredicate(user)) {
                    AttachHandler(user);
                    yield return user;
                }
            }
        } finally {
            await enumerator.DisposeAsync();
        }
    }

    /// <summary>
    /// This is static because agents get no change handler and use no instance state.
    /// </summary>
    public static async Task<Agent?> GetAgentAsync(IDbSession session, string name) {
        return await ((DbSession) session).UsageDbContext.Agents.Where(x => x.Name == name)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }

    public static async Task<Agent> GetAgentCreateAsync(IDbSession session, string name) {
        var agent = await GetAgentAsync(session, name).ConfigureAwait(false);
        return agent ?? await CreateAgentAsync(session, name).ConfigureAwait(false);
    }

    /// <summary>
    /// Removing the handler before adding it keeps a single subscription. If the same instance
    /// comes back from several lookups, each change still raises only one DatabaseChanged.
    /// </summary>
    private Database? AttachHandler(Database? db) {
        if (db != null) {
            db.PropertyChanged -= OnDatabasePropertyChanged;
            db.PropertyChanged += OnDatabasePropertyChanged;
        }

        return db;
    }

    private User? AttachHandler(User? user) {
        if (user != null) {
            user.PropertyChanged -= OnUserPropertyChanged;
            user.PropertyChanged += OnUserPropertyChanged;
        }

        return user;
    }

    /// <summary>
    /// Senders that are not a Database are ignored. The event carries the changed object and the
    /// property name.
    /// </summary>
    private void OnDatabasePropertyChanged(object? sender, PropertyChangedEventArgs e) {
        if (sender is Database db) {
            DatabaseChanged?.Invoke
                (this, new DatabaseChangedEventArgs {Database = db, PropertyName = e.PropertyName});
        }
    }

    private void OnUserPropertyChanged(object? sender, PropertyChangedEventArgs e) {
        if (sender is User user) {
            UserChanged?.Invoke(this, new UserChangedEventArgs {User = user, PropertyName = e.PropertyName});
        }
    }

    private async Task<Database> CreateDatabaseAsync(IDbSession session, string server, string path) {
        var db = new Database {Server = server, Pathname = path};

        var dbContext = ((DbSession) session).UsageDbContext;
        await dbContext.AddAsync(db).ConfigureAwait(false);
        await dbContext.SaveChangesAsync().ConfigureAwait(false);

        // A null property name in PropertyChangedEventArgs means the whole object changed. The
        // event is raised after SaveChangesAsync, so listeners see a row that is already stored.
        OnDatabasePropertyChanged(db, new PropertyChangedEventArgs(null));
        return AttachHandler(db)!;
    }

    public async Task<User> CreateUserAsync(IDbSession session, string name) {
        // New users are always created with IsServer set to false.
        var user = new User {Name = name, IsServer = false};

        var dbContext = ((DbSession) session).UsageDbContext;
        await dbContext.AddAsync(user).ConfigureAwait(false);
        await dbContext.SaveChangesAsync().ConfigureAwait(false);

        // As with databases, this announces the new user as wholly changed, and only after it has
        // been saved.
        OnUserPropertyChanged(user, new PropertyChangedEventArgs(null));
        return AttachHandler(user)!;
    }

    /// <summary>
    /// The returned agent has no change handler attached, so later edits to it raise no Catalog
    /// event.
    /// </summary>
    public static async Task<Agent> CreateAgentAsync(IDbSession session, string name) {
        var agent = new Agent {Name = name};

        var dbContext = ((DbSession) session).UsageDbContext;
        await dbContext.AddAsync(agent).ConfigureAwait(false);
        await dbContext.SaveChangesAsync();

        return agent;
    }

    /// <summary>
    /// This selects databases on the given server that are still InCatalog and have no
    /// LastCataloged, or a LastCataloged earlier than ts. For example, with ts at 10:00, a row
    /// cataloged at 09:00 is marked, and one cataloged at 10:00 is kept. No SaveChangesAsync is
    /// called here.
    /// </summary>
    public async Task MarkDeletedDatabasesAsync(IDbSession session, string server, NodaTime.Instant ts) {
        await foreach (var db in
                       GetDatabasesAsync(session, x => (x.Server == server) && x.InCatalog &&
                                                       ((x.LastCataloged == null) || (x.LastCataloged < ts)))
                           .ConfigureAwait(false)) {
            // These rows came through GetDatabasesAsync and so have the handler attached. If the
            // setters raise PropertyChanged, each assignment is forwarded as DatabaseChanged.
            db.InCatalog = false;
            db.DeletedAsOf = ts;
        }
    }
}
