/*
 * Creates the SQLite schema of the usage store: catalogued databases, users and agents, log files
 * with their record time range and import flag, and per-day counts. DayCounts and AgentDayCounts
 * refer to Databases and to Users or Agents by id, with cascading deletes, so removing a database,
 * user or agent also removes its counts. Dates and times are stored as TEXT and flags as INTEGER,
 * because SQLite has no native date or boolean type. Down drops the count tables before the tables
 * they reference.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Belroto.Audit.Usage.Core;

#nullable disable

namespace Belroto.Audit.Usage.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(UsageDbContext))]
    [Migration("20250915000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sqlite:Autoincrement makes Id an AUTOINCREMENT key, so SQLite never reuses the id of
            // a deleted row, and an old id can't come to name a different agent. Name has no
            // unique index, so the schema accepts two agents with the same name.
            migrationBuilder.CreateTable(
                name: "Agents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Agents", x => x.Id);
                });

            // One row per catalogued database. Server and Pathname are the only required text
            // columns. Titles, dates, template names and access lists are nullable TEXT. Sizes,
            // document counts, percentages and flags are NOT NULL with no default in this schema,
            // so each insert must supply them.
            migrationBuilder.CreateTable(
                name: "Databases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Include = table.Column<bool>(type: "INTEGER", nullable: false),
                    InCatalog = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastCataloged = table.Column<string>(type: "TEXT", nullable: true),
                    DeletedAsOf = table.Column<string>(type: "TEXT", nullable: true),
                    Server = table.Column<string>(type: "TEXT", nullable: false),
                    Pathname = table.Column<string>(type: "TEXT", nullable: false),
                    DbAdminServer = table.Column<string>(type: "TEXT", nullable: true),
                    RepPriority = table.Column<int>(type: "INTEGER", nullable: false),
                    RepSendDel = table.Column<bool>(type: "INTEGER", nullable: false),
                    RepSendTitleAndCatalog = table.Column<bool>(type: "INTEGER", nullable: false),
                    DbTemplateName = table.Column<string>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    DbInheritTemplateName = table.Column<string>(type: "TEXT", nullable: true),
                    DbSize = table.Column<long>(type: "INTEGER", nullable: false),
                    AuthorList = table.Column<string>(type: "TEXT", nullable: true),
                    DbCreationDate = table.Column<string>(type: "TEXT", nullable: true),
                    DbDesignModified = table.Column<string>(type: "TEXT", nullable: true),
                    DbListInCatalog = table.Column<bool>(type: "INTEGER", nullable: false),
                    Categories = table.Column<string>(type: "TEXT", nullable: true),
                    DbModifiedDate = table.Column<string>(type: "TEXT", nullable: true),
                    DbMultiIndexing = table.Column<bool>(type: "INTEGER", nullable: false),
                    DbNumDesignDocuments = table.Column<int>(type: "INTEGER", nullable: false),
                    DbNumDocuments = table.Column<int>(type: "INTEGER", nullable: false),
                    DbPercentUsed = table.Column<double>(type: "REAL", nullable: false),
                    DbShowInDialog = table.Column<bool>(type: "INTEGER", nullable: false),
                    DbType = table.Column<string>(type: "TEXT", nullable: true),
                    DbStoragePath = table.Column<string>(type: "TEXT", nullable: true),
                    ManagerList = table.Column<string>(type: "TEXT", nullable: true),
                    NoAccessList = table.Column<string>(type: "TEXT", nullable: true),
                    ReaderList = table.Column<string>(type: "TEXT", nullable: true),
                    DesignerList = table.Column<string>(type: "TEXT", nullable: true),
                    RepDisabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReplicaId = table.Column<string>(type: "TEXT", nullable: true),
                    EditorList = table.Column<string>(type: "TEXT", nullable: true),
                    DepositorList = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Only Id is unique here; there is no index on Server and Pathname, so the
                    // schema alone does not stop one database from being stored twice.
                    table.PrimaryKey("PK_Databases", x => x.Id);
                });

            // Log files have no surrogate id. FirstRecordTime and LastRecordTime are required
            // TEXT, and IsImported is a 0/1 flag.
            migrationBuilder.CreateTable(
                name: "LogFiles",
                columns: table => new
                {
                    Server = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FirstRecordTime = table.Column<string>(type: "TEXT", nullable: false),
                    LastRecordTime = table.Column<string>(type: "TEXT", nullable: false),
                    IsImported = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the pair, so a file name can repeat across servers. For example,
                    // (A, f1) and (B, f1) are two rows, while adding (A, f1) again violates the
                    // key.
                    table.PrimaryKey("PK_LogFiles", x => new { x.Server, x.FileName });
                });

            // Servers and people share this table and are told apart by IsServer, so DayCounts
            // refers to either through the same UserId column. Name is required but not unique.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Include = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastCataloged = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    IsServer = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Holds one total per database, agent and day; Count is a 64-bit INTEGER.
            migrationBuilder.CreateTable(
                name: "AgentDayCounts",
                columns: table => new
                {
                    DatabaseId = table.Column<int>(type: "INTEGER", nullable: false),
                    AgentId = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<string>(type: "TEXT", nullable: false),
                    Count = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows only one row per (DatabaseId, AgentId, Date), so a
                    // second count for the same day must update that row instead of inserting a
                    // new one. Date is compared as TEXT, so the same day must always be written in
                    // the same text form.
                    table.PrimaryKey("PK_AgentDayCounts", x => new { x.DatabaseId, x.AgentId, x.Date });
                    // Deleting an agent deletes all of its day counts.
                    table.ForeignKey(
                        name: "FK_AgentDayCounts_Agents_AgentId",
                        column: x => x.AgentId,
                        principalTable: "Agents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a database deletes its agent counts here, just as it deletes its
                    // user counts in DayCounts.
                    table.ForeignKey(
                        name: "FK_AgentDayCounts_Databases_DatabaseId",
                        column: x => x.DatabaseId,
                        principalTable: "Databases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-user counts, with WebCount kept beside Count in one row for each database, user
            // and day.
            migrationBuilder.CreateTable(
                name: "DayCounts",
                columns: table => new
                {
                    DatabaseId = table.Column<int>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<string>(type: "TEXT", nullable: false),
                    Count = table.Column<long>(type: "INTEGER", nullable: false),
                    WebCount = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key starts with DatabaseId, so it serves lookups by database alone but
                    // not lookups by user alone.
                    table.PrimaryKey("PK_DayCounts", x => new { x.DatabaseId, x.UserId, x.Date });
                    table.ForeignKey(
                        name: "FK_DayCounts_Databases_DatabaseId",
                        column: x => x.DatabaseId,
                        principalTable: "Databases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user removes that user's counts in every database.
                    table.ForeignKey(
                        name: "FK_DayCounts_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Because both primary keys start with DatabaseId, these indexes cover the second
            // foreign key of each count table. For example, deleting agent 7 finds every
            // (DatabaseId, 7, Date) row through this index instead of scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_AgentDayCounts_AgentId",
                table: "AgentDayCounts",
                column: "AgentId");

            // The same applies to users: the cascade from deleting user 3 reaches that user's rows
            // in all databases through this index.
            migrationBuilder.CreateIndex(
                name: "IX_DayCounts_UserId",
                table: "DayCounts",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in reverse dependency order: the two count tables hold foreign keys
            // to Agents, Databases and Users, so they are dropped before those tables.
            migrationBuilder.DropTable(name: "AgentDayCounts");
            migrationBuilder.DropTable(name: "DayCounts");
            migrationBuilder.DropTable(name: "LogFiles");
            migrationBuilder.DropTable(name: "Agents");
            migrationBuilder.DropTable(name: "Databases");
            migrationBuilder.DropTable(name: "Users");
        }
    }
}
