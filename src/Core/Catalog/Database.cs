/*
 * Describes one catalogued database: where it lives (Server, Pathname), its replication,
 * access-list, size and date metadata, and an Include flag that decides whether it takes part.
 * Only Include, InCatalog, Server, Pathname, Title, DbInheritTemplateName, DbDesignModified,
 * DbModifiedDate and ReplicaId go through SetProperty and raise PropertyChanged. Every other
 * property is a plain auto-property whose changes are not announced. Dates are NodaTime Instants
 * and stay null when unknown.
 */
using NodaTime;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Belroto.Audit.Usage.Core.Catalog
{
    public class Database : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public bool Include { get { return include; } set { SetProperty(ref include, value); } }
        public bool InCatalog { get { return inCatalog; } set { SetProperty(ref inCatalog, value); } }
        public Instant? LastCataloged { get; set; }
        public Instant? DeletedAsOf { get; set; }

        public required string Server {
            get { return server; }
            set { SetProperty(ref server, value); }
        }
        public required string Pathname {
            get { return pathname; }
            set { SetProperty(ref pathname, value); }
        }
        public string? DbAdminServer { get; set; }

        public int RepPriority { get; set; }
        public bool RepSendDel { get; set; }
        public bool RepSendTitleAndCatalog { get; set; }

        public string? DbTemplateName { get; set; }
        public string? Title {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        public string? DbInheritTemplateName {
            get { return dbInheritTemplateName; }
            set { SetProperty(ref dbInheritTemplateName, value); }
        }
        public long DbSize { get; set; }

        public string? AuthorList { get; set; }

        public Instant? DbCreationDate { get; set; }
        public Instant? DbDesignModified {
            get { return dbDesignModified; }
            set { SetProperty(ref dbDesignModified, value); }
        }

        public bool DbListInCatalog { get; set; }
        public string? Categories { get; set; }

        public Instant? DbModifiedDate {
            get { return dbModifiedDate; }
            set { SetProperty(ref dbModifiedDate, value); }
        }
        public bool DbMultiIndexing { get; set; }


        public int DbNumDesignDocuments { get; set; }
        public int DbNumDocuments { get; set; }
        
        public double DbPercentUsed { get; set; }

        public bool DbShowInDialog { get; set; }
        public string? DbType { get; set; }

        public string? DbStoragePath { get; set; }

        public string? ManagerList { get; set; }
        public string? NoAccessList { get; set; }
        public string? ReaderList { get; set; }
        public string? DesignerList { get; set; }

        public bool RepDisabled { get; set; }

        public string? ReplicaId {
            get { return replicaId; }
            set { SetProperty(ref replicaId, value); }
        }
        public string? EditorList { get; set; }
        public string? DepositorList { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Stores the value and raises PropertyChanged, named after the calling property, only when
        /// the value differs under the type's default equality. Assigning Title "A" over "A" raises
        /// nothing. Strings compare ordinally and case-sensitively, so changing "a" to "A" does
        /// count as a change.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Include starts true, so a new database counts as included until something clears it;
        /// InCatalog starts false.
        /// </summary>
        private bool inCatalog, include = true;
        private string server, pathname, title, dbInheritTemplateName;
        private Instant? dbDesignModified, dbModifiedDate;
        private string? replicaId;
    }
}
