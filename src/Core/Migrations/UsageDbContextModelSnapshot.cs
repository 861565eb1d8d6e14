/*
 * Describes the current database model for UsageDbContext: catalog tables for agents, databases
 * and users; per-day count tables for users and agents; and a table of log files. Entity Framework
 * Core migrations compare the entity configuration against this model to work out the next
 * migration, so it must match that configuration. Entities are named by full type-name strings.
 * Columns are declared first and relationships in a second pass at the end. Booleans and whole
 * numbers use INTEGER columns, strings and dates TEXT, and the one floating value REAL.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Belroto.Audit.Usage.Core;

#nullable disable

namespace Belroto.Audit.Usage.Migrations
{
    /// <summary>
    /// Binds the model to UsageDbContext, so migration commands for that context read this model
    /// and not one for another context.
    /// </summary>
    [DbContext(typeof(UsageDbContext))]
    class UsageDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entities are referenced by type-name string, so renaming or moving an entity class
        /// without adding a migration leaves this model out of step with the code.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records which Entity Framework Core release wrote the model; it does not affect the
            // schema.
            modelBuilder.HasAnnotation("ProductVersion", "9.0.9");

            modelBuilder.Entity("Belroto.Audit.Usage.Core.Catalog.Agent", b =>
                {
                    // ValueGeneratedOnAdd lets the database assign the key on insert, so an Agent
                    // saved with Id 0 receives the next key value.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // IsRequired makes the column NOT NULL, so saving an Agent whose Name is null
                    // fails.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Agents");
                });

            modelBuilder.Entity("Belroto.Audit.Usage.Core.Catalog.Database", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Each access list is a single free-form TEXT value; the schema imposes no
                    // structure on it.
                    b.Property<string>("AuthorList")
                        .HasColumnType("TEXT");

                    b.Property<string>("Categories")
                        .HasColumnType("TEXT");

                    b.Property<string>("DbAdminServer")
                        .HasColumnType("TEXT");

                    // Dates are stored as TEXT, so sorting and comparing them is string comparison
                    // and depends on a consistent format.
                    b.Property<string>("DbCreationDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("DbDesignModified")
                        .HasColumnType("TEXT");

                    b.Property<string>("DbInheritTemplateName")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DbListInCatalog")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DbModifiedDate")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DbMultiIndexing")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DbNumDesignDocuments")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DbNumDocuments")
                        .HasColumnType("INTEGER");

                    b.Property<double>("DbPercentUsed")
                        .HasColumnType("REAL");

                    b.Property<bool>("DbShowInDialog")
                        .HasColumnType("INTEGER");

                    // A long maps to a 64-bit INTEGER, so sizes above the int range still fit.
                    b.Property<long>("DbSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DbStoragePath")
                        .HasColumnType("TEXT");

                    b.Property<string>("DbTemplateName")
                        .HasColumnType("TEXT");

                    b.Property<string>("DbType")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeletedAsOf")
                        .HasColumnType("TEXT");

                    b.Property<string>("DepositorList")
                        .HasColumnType("TEXT");

                    b.Property<string>("DesignerList")
                        .HasColumnType("TEXT");

                    b.Property<string>("EditorList")
                        .HasColumnType("TEXT");

                    b.Property<bool>("InCatalog")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Include")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastCataloged")
                        .HasColumnType("TEXT");

                    b.Property<string>("ManagerList")
                        .HasColumnType("TEXT");

                    b.Property<string>("NoAccessList")
                        .HasColumnType("TEXT");

                    // Besides the key, only Pathname and Server are NOT NULL on Databases. No
                    // unique index exists on them, so the schema allows duplicate rows for the
                    // same database.
                    b.Property<string>("Pathname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ReaderList")
                        .HasColumnType("TEXT");

                    b.Property<bool>("RepDisabled")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RepPriority")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("RepSendDel")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("RepSendTitleAndCatalog")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ReplicaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Server")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Databases");
                });

            modelBuilder.Entity("Belroto.Audit.Usage.Core.Catalog.User", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Include")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsServer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastCataloged")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Users");
                });

            // AgentDayCount has no generated key; each row is identified by the three columns in
            // its composite key.
            modelBuilder.Entity("Belroto.Audit.Usage.Core.Usage.AgentDayCount", b =>
                {
                    b.Property<int>("DatabaseId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AgentId")
                        .HasColumnType("INTEGER");

                    // Date is part of the key, so the same day written in two different string
                    // formats gives two separate rows.
                    b.Property<string>("Date")
                        .HasColumnType("TEXT");

                    b.Property<long>("Count")
                        .HasColumnType("INTEGER");

                    // One row per database, agent and day. Because DatabaseId leads the key,
                    // lookups by database use it, while AgentId needs the separate index below.
                    b.HasKey("DatabaseId", "AgentId", "Date");

                    b.HasIndex("AgentId");

                    b.ToTable("AgentDayCounts");
                });

            modelBuilder.Entity("Belroto.Audit.Usage.Core.Usage.DayCount", b =>
                {
                    b.Property<int>("DatabaseId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Date")
                        .HasColumnType("TEXT");

                    b.Property<long>("Count")
                        .HasColumnType("INTEGER");

                    // WebCount is kept beside Count in the same row and not as a separate row.
                    b.Property<long>("WebCount")
                        .HasColumnType("INTEGER");

                    // Same layout as the agent table: one row per database, user and day, with
                    // UserId indexed separately because it is not the leading key column.
                    b.HasKey("DatabaseId", "UserId", "Date");

                    b.HasIndex("UserId");

                    b.ToTable("DayCounts");
                });

            modelBuilder.Entity("Belroto.Audit.Usage.Core.Usage.LogFile", b =>
                {
                    // Server and FileName form the key, so both must be set, and a given file on a
                    // server can be recorded once only.
                    b.Property<string>("Server")
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .HasColumnType("TEXT");

                    // Both record times are NOT NULL, so a LogFile row cannot be saved until the
                    // file's first and last record times are known.
                    b.Property<string>("FirstRecordTime")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsImported")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastRecordTime")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // LogFiles has no foreign key, so its Server value is not linked to the Server
                    // column of Databases.
                    b.HasKey("Server", "FileName");

                    b.ToTable("LogFiles");
                });

            // Relationships are declared in a second pass, after every entity's columns are
            // defined.
            modelBuilder.Entity("Belroto.Audit.Usage.Core.Usage.AgentDayCount", b =>
                {
                    // WithMany() has no collection on Agent. Cascade delete removes an agent's
                    // day-count rows when the agent is deleted, and IsRequired makes AgentId
                    // non-nullable.
                    b.HasOne("Belroto.Audit.Usage.Core.Catalog.Agent", "Agent")
                        .WithMany()
                        .HasForeignKey("AgentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a Database row also removes its agent day counts.
                    b.HasOne("Belroto.Audit.Usage.Core.Catalog.Database", "Database")
                        .WithMany()
                        .HasForeignKey("DatabaseId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Agent");

                    b.Navigation("Database");
                });

            modelBuilder.Entity("Belroto.Audit.Usage.Core.Usage.DayCount", b =>
                {
                    // Deleting a Database row also removes its user day counts, in the same way as
                    // the agent table.
                    b.HasOne("Belroto.Audit.Usage.Core.Catalog.Database", "Database")
                        .WithMany()
                        .HasForeignKey("DatabaseId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a User removes all of that user's day counts.
                    b.HasOne("Belroto.Audit.Usage.Core.Catalog.User", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Database");

                    b.Navigation("User");
                });
#pragma warning restore 612, 618
        }
    }
}
