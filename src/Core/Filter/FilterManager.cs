/*
 * Keeps the database and user exclusion filters, persists them to filters.xml in the local
 * application data folder, and applies them to the catalog by clearing or restoring each item's
 * Include flag. Adding a filter excludes every currently included item it matches. Removing one
 * re-includes excluded items that no remaining filter matches. Catalog change events make an
 * edited database or user get its Include flag recomputed against all filters. The lists may be
 * null after loading, so readers fall back to empty sequences and writers create lists on demand.
 */
using Belroto.Audit.Usage.Core.Catalog;
using Belroto.Audit.Usage.Util;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Belroto.Audit.Usage.Core.Filter
{
    public class FilterManager
    {
        public FilterManager(Data data)
        {
            // Load runs first so the filters field is populated before the change handlers below
            // can fire.
            Load();

            this.data = data;
            data.Catalog.DatabaseChanged += OnDatabaseChanged;
            data.Catalog.UserChanged += OnUserChanged;
        }

        public IEnumerable<DatabaseFilterBase> DatabaseFilters => filters.DatabaseFilters ?? [];

        public IEnumerable<UserFilterBase> UserFilters => filters.UserFilters ?? [];


        public async Task AddDatabaseFilterAsync(DatabaseFilterBase filter)
        {
            filters.DatabaseFilters ??= [];
            filters.DatabaseFilters.Add(filter);
            Save();

            await using var session = data.BeginSession();
            // Only included databases without a template name are considered, and the new filter's
            // IsMatch is passed as the catalog's second test; each hit is excluded.
            await foreach (var database in data.Catalog.GetDatabasesAsync(session, db => db.Include && (db.DbTemplateName == null || db.DbTemplateName == ""), filter.IsMatch).ConfigureAwait(false))
                database.Include = false;
        }

        public async Task RemoveDatabaseFilterAsync(DatabaseFilterBase filter)
        {
            // An unknown filter or a missing list changes nothing and saves nothing.
            if (filters.DatabaseFilters == null || !filters.DatabaseFilters.Remove(filter)) return;
            Save();

            await using var session = data.BeginSession();
            await foreach (var database in data.Catalog.GetDatabasesAsync(session, db => db.Include == false && (db.DbTemplateName == null || db.DbTemplateName == ""), null).ConfigureAwait(false))
            {
                // Another filter may still cover this database: with filters A and B both matching
                // it, removing A leaves it excluded because B still matches.
                if (filters.DatabaseFilters.Any(f => f.IsMatch(database)))
                    continue;
                database.Include = true;
            }
        }

        public async Task AddUserFilterAsync(UserFilterBase filter)
        {
            filters.UserFilters ??= [];
            filters.UserFilters.Add(filter);
            Save();

            await using var session = data.BeginSession();
            // Users need no template check; every included user matching the new filter is
            // excluded.
            await foreach (var user in data.Catalog.GetUsersAsync(session, user => user.Include, filter.IsMatch).ConfigureAwait(false))
                user.Include = false;
        }

        public async Task RemoveUserFilterAsync(UserFilterBase filter)
        {
            if (filters.UserFilters == null || !filters.UserFilters.Remove(filter)) return;
            Save();

            await using var session = data.BeginSession();
            await foreach (var user in data.Catalog.GetUsersAsync(session, user => user.Include == false, null).ConfigureAwait(false))
            {
                if (filters.UserFilters.Any(f => f.IsMatch(user)))
                    continue;
                user.Include = true;
            }
        }

        private void OnDatabaseChanged(object? sender, DatabaseChangedEventArgs e)
        {
            // Changes to Include itself are ignored, so only edits to other properties trigger a
            // recompute and this handler's own write is not acted on again.
            if (e.PropertyName == nameof(e.Database.Include)) return;
            if (filters.DatabaseFilters == null) return;
            // Include becomes true only when no filter matches, overriding any value set by hand.
            e.Database.Include = !filters.DatabaseFilters.Any(f => f.IsMatch(e.Database));
        }

        private void OnUserChanged(object? sender, UserChangedEventArgs e)
        {
            if (e.PropertyName == nameof(e.User.Include)) return;
            if (filters.UserFilters == null) return;
            e.User.Include = !filters.UserFilters.Any(f => f.IsMatch(e.User));
        }


        /// <summary>
        /// A missing, unreadable or malformed file falls through to an empty Filters, so
        /// construction does not fail on bad settings.
        /// </summary>
        [MemberNotNull(nameof(filters))]
        private void Load()
        {
            var serializer = new XmlSerializer(typeof(Filters));
            var pathname = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "filters.xml");
            if (File.Exists(pathname))
            {
                try
                {
                    using var fileStream = new FileStream(pathname, FileMode.Open);
                    filters = (Filters)serializer.Deserialize(fileStream)!;
                    return;
                }
                catch { } // Ignore errors
            }

            // Default to all users and databases
            filters = new Filters();
        }

        public void Save()
        {
            var serializer = new XmlSerializer(typeof(Filters));
            var pathname = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "filters.xml");
            try
            {
                // FileMode.Create truncates any previous file; a write error is swallowed and the
                // in-memory filters stay as they are.
                using var fileStream = new FileStream(pathname, FileMode.Create);
                serializer.Serialize(fileStream, filters);
            }
            catch { } // Ignore errors
        }


        private Filters filters;
        private readonly Data data;
    }
}
