using System.Collections.Generic;
using Belroto.Audit.Usage.Core.Catalog;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Core.Filter
{
    /// <summary>
    /// Database filter base
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(DatabasePathFilter))]
    [System.Xml.Serialization.XmlInclude(typeof(DatabaseServerPathFilter))]
    [System.Xml.Serialization.XmlInclude(typeof(DatabaseReplicaIdFilter))]
    [System.Xml.Serialization.XmlInclude(typeof(DatabaseInheritsFilter))]
    public abstract class DatabaseFilterBase
    {
        /// <summary>
        /// Returns true if the filter matches
        /// </summary>
        public abstract bool IsMatch(Database db);

        /// <summary>
        /// Formatted name
        /// </summary>
        public abstract string FormattedName { get; }
    }

    /// <summary>
    /// Filter for a database pathname
    /// </summary>
    public class DatabasePathFilter : DatabaseFilterBase
    {
        /// <summary>
        /// Path
        /// </summary>
        public required string Path { get; set; }

        /// <summary>
        /// Formatted name
        /// </summary>
        public override string FormattedName => $"<Bold>{Path}</Bold> on any server";

        /// <summary>
        /// Returns true if the filter matches
        /// </summary>
        public override bool IsMatch(Database db)
            => db.Pathname.Equals(Path, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filter for a database pathname on a named server
    /// </summary>
    public class DatabaseServerPathFilter : DatabaseFilterBase
    {
        /// <summary>
        /// Server name
        /// </summary>
        public required string Server { get; set; }

        /// <summary>
        /// Path
        /// </summary>
        public required string Path { get; set; }

        /// <summary>
        /// Formatted name
        /// </summary>
        public override string FormattedName => $"<Bold>{Path}</Bold> on <Bold>{Server.DnParse().CN}</Bold>";

        /// <summary>
        /// Returns true if the filter matches
        /// </summary>
        public override bool IsMatch(Database db)
            => db.Server.Equals(Server, System.StringComparison.OrdinalIgnoreCase)
                && db.Pathname.Equals(Path, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filter for a database replica ID
    /// </summary>
    public class DatabaseReplicaIdFilter : DatabaseFilterBase
    {
        /// <summary>
        /// Replica ID
        /// </summary>
        public required string ReplicaId { get; set; }

        /// <summary>
        /// Formatted name
        /// </summary>
        public override string FormattedName => $"Replica ID <Bold>{ReplicaId}</Bold>";

        /// <summary>
        /// Returns true if the filter matches
        /// </summary>
        public override bool IsMatch(Database db)
            => (db.ReplicaId != null) && db.ReplicaId.Equals(ReplicaId, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filter for a database template inheritance
    /// </summary>
    public class DatabaseInheritsFilter : DatabaseFilterBase
    {
        /// <summary>
        /// Inherits
        /// </summary>
        public required string Inherits { get; set; }

        /// <summary>
        /// Formatted name
        /// </summary>
        public override string FormattedName => $"Databases with template <Bold>{Inherits}</Bold>";

        /// <summary>
        /// Returns true if the filter matches
        /// </summary>
        public override bool IsMatch(Database db)
            => (db.DbInheritTemplateName != null) && db.DbInheritTemplateName.Equals(Inherits, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collection of composite filters
    /// </summary>
    public class Filters
    {
        /// <summary>
        /// List of database filters
        /// </summary>
        public List<DatabaseFilterBase> DatabaseFilters { get; set; }

        /// <summary>
        /// List of user filters
        /// </summary>
        public List<UserFilterBase> UserFilters { get; set; }
    }
}
