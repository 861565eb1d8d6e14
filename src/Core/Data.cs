using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;

namespace Belroto.Audit.Usage.Core
{
	public class Data
	{
		public Catalog.Catalog Catalog { get; private set; }
		public Usage.Usage Usage { get; private set; }
		
		public Data(IDbContextFactory<UsageDbContext> dbContextFactory)
		{
			this.dbContextFactory = dbContextFactory;

			// Migrating inside a session brings the schema up to date before Catalog and Usage are
			// created. The cast holds because BeginSession always returns a DbSession.
			using (var session = BeginSession())
			{
				(session as DbSession)!.UsageDbContext.Database.Migrate();

				Catalog = new();
				Usage = new();
			}
		}

		readonly IDbContextFactory<UsageDbContext> dbContextFactory;

		/// <summary>
		/// Start a new data session, i.e., allow for context/transaction where active context is tracked.
		/// The usage pattern is to wrap your DB calls, which might themselves be nested and even call between Catalog/Usage/etc.
		/// in a single `.BeginSession()` `using` block.
		/// </summary>
		public IDbSession BeginSession() => new DbSession(dbContextFactory);

		/// <summary>
		/// Get any potentially useful statistics on the DB instance
		/// </summary>
		public SqlStats GetStats()
		{
			using var db = dbContextFactory.CreateDbContext();

			// A null connection string is reported as an empty path.
			var stats = new SqlStats() { Path = db.Database.GetConnectionString() ?? "" };

			// compute from SQLITE pragmas
			var pageSize = db.SingleValueQueryRaw<long>("PRAGMA PAGE_SIZE");
			var pageCount = db.SingleValueQueryRaw<long>("PRAGMA PAGE_COUNT");
			// Size is in bytes, e.g. a page size of 4096 and 250 pages give 1,024,000.
			stats.Size = pageSize * pageCount;

			stats.DbCount = db.Databases.Count();
			stats.UserCount = db.Users.Count();

			stats.DbUserDayCount = db.DayCounts.Count();

			return stats;
		}

		/// <summary>
		/// UI-style streaming query:
		/// - Opens connection if needed and attaches to the ambient transaction if any
		/// - Streams rows immediately as they become available
		/// - Safe for multiple concurrent queries (connection pool)
		/// Returns: Dictionary per row (key = column name).
		/// </summary>
		public async IAsyncEnumerable<Dictionary<string, object?>> ExecuteQueryStreamAsync(
			string sql,
			IDictionary<string, object?>? parameters = null,
			[EnumeratorCancellation] CancellationToken ct = default)
		{
			// Each enumeration creates and disposes its own context, so concurrent streams never
			// share a connection.
			using var db = dbContextFactory.CreateDbContext();

			// Because this is an async iterator, the check runs only when enumeration starts, not
			// when the method is called.
			if (string.IsNullOrWhiteSpace(sql))
				throw new ArgumentException("SQL must be provided", nameof(sql));

			var conn = db.Database.GetDbConnection();
			bool opened = false;

			try
			{
				// Open connection
				if (conn.State != ConnectionState.Open)
				{
					await conn.OpenAsync(ct).ConfigureAwait(false);
					// Remembered so the finally block closes the connection only when this method
					// opened it.
					opened = true;
				}

                // register COLLATE UI_NOCASE
                (conn as SqliteConnection)!.CreateCollation("UI_NOCASE", StringComparer.InvariantCultureIgnoreCase.Compare);

                using var command = conn.CreateCommand();

				// Command setup
				command.CommandText = sql;
				command.CommandType = CommandType.Text;

				// Attach to ambient transaction if any
				if (db.Database.CurrentTransaction?.GetDbTransaction() is { } transaction)
					command.Transaction = transaction;

				// Add parameters
				if (parameters is not null)
				{
					foreach (var kvp in parameters)
					{
						var parameter = command.CreateParameter();
						parameter.ParameterName = kvp.Key;
						// A null value is sent as DBNull.Value, which is how ADO.NET passes SQL
						// NULL.
						parameter.Value = kvp.Value ?? DBNull.Value;
						command.Parameters.Add(parameter);
					}
				}

				// Start streaming reader
				using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

				var fieldCount = reader.FieldCount;
				var columnNames = new string[fieldCount];
				for (int i = 0; i < fieldCount; i++)
					columnNames[i] = reader.GetName(i);

				while (await reader.ReadAsync(ct).ConfigureAwait(false))
				{
					ct.ThrowIfCancellationRequested();

					// Keys ignore case. If two columns share a name, the later column's value
					// replaces the earlier one.
					var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

					for (int i = 0; i < fieldCount; i++)
					{
						object? value = await reader.IsDBNullAsync(i, ct).ConfigureAwait(false)
							? null
							: reader.GetValue(i);

						row[columnNames[i]] = value;
					}

					yield return row;
				}
			}
			finally
			{
				try
				{
					// The finally block also runs when the caller stops enumerating early. Close
					// errors are swallowed so they cannot hide an exception from the query.
					if (opened && conn.State == ConnectionState.Open)
						await conn.CloseAsync();
				}
				catch { /* ignore close failures */ }
			}
		}
	}
}
