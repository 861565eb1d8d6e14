/*
 * Runs an external CatScan tool to export data and loads what it writes into Core.Data. The tool
 * writes server catalogs, address-book users and usage logs into a temporary directory.
 * ScanServersAsync scans each configured server in turn: it loads the catalog, marks deleted
 * databases and loads users. It then registers any zipped logscan files not yet recorded, and runs
 * an incremental log scan that starts just after the last registered record. Finally it archives
 * the new output as a zip and imports the pending log files. Every tool run writes log.txt, which
 * ThrowOnError checks for "#ERROR# - " lines before any output is read. The adviser import runs
 * the same tool with -adviser and rewrites each document from an anonymization map before storing
 * it.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Belroto.Audit.Usage.Adviser;
using Belroto.Audit.Usage.Core;
using Belroto.Audit.Usage.Core.Catalog;
using Belroto.Audit.Usage.Core.Usage;
using Belroto.Audit.Usage.Dxl;
using Belroto.Audit.Usage.Util;
using User = Belroto.Audit.Usage.Core.Catalog.User;

namespace Belroto.Audit.Usage.Services
{
	internal class Notes : INotesService
	{
		/// <summary>
		/// Only ScanServersAsync assigns this, and every use goes through ?., so ListServers,
		/// ImportAdviserCatalogAsync or RunLogScanAsync called before any scan run without logging.
		/// </summary>
		private ILogger? logger;

		public async Task ScanServersAsync(Core.Data data, IProgress<string> progress)
		{
			// If App.LoggerFactory is null the logger stays null and all logging in this class is
			// skipped.
			logger = App.LoggerFactory?.CreateLogger<Notes>();

			// Capture the time that we started the scan process
			var ts = NodaTime.SystemClock.Instance.GetCurrentInstant();
			// The one instant ts is shared by every server in this run. Databases and users found
			// in this run all carry it as LastCataloged, and MarkDeletedDatabasesAsync receives
			// the same value.
			logger?.LogInformation("Begin ScanServers with timestamp {timestamp}", ts);

			foreach (var server in Configuration.Servers)
			{
				// Servers are scanned one after another; an exception from one server propagates
				// and the remaining servers are not scanned.
				await ScanServerAsync(data, server, ts, progress).ConfigureAwait(false);
			}

			logger?.LogInformation("End ScanServers for timestamp {timestamp}", ts);
		}

		/// <summary>
		/// Runs Notes-CatScan to get the list of servers from the local directory catalog.
		/// </summary>
		/// <returns>The list of server names as canonical DNs.</returns>
		public IEnumerable<string> ListServers()
		{
			// The finally block deletes this directory recursively even when the tool run or the
			// error check throws.
			var outDir = FileUtils.GetTemporaryDirectory();
			try
			{
				var args = $"-o {FileUtils.EscapeCommandArgument(outDir)} -servers";
				args += GetCommonArguments();
				// RunExe blocks until the tool exits and throws on a nonzero exit code before
				// log.txt is examined.
				RunExe(args);

				var logFilePath = Path.Combine(outDir, "log.txt");
				ThrowOnError(logFilePath);

				var serversFilePath = Path.Combine(outDir, "servers.txt");
				// LoadServers reads the whole file into an array, so the result is complete before
				// the finally block deletes the directory; a missing servers.txt gives an empty
				// array.
				return LoadServers(serversFilePath);
			}
			finally
			{
				Directory.Delete(outDir, true);
			}
		}

		public async Task ImportAdviserCatalogAsync(Core.Data data, AdviserImporter adviserImporter)
		{
			var tempDir = FileUtils.GetTemporaryDirectory();
			try
			{
				var server = adviserImporter.AdviserImport.DbServer ?? "";
				var dbPath = adviserImporter.AdviserImport.DbPath;
				// When DbServer is null or empty the -s option is left out entirely and only -p,
				// -o and -adviser are passed.
				var args = $"{(string.IsNullOrEmpty(server) ? "" : "-s " + FileUtils.EscapeCommandArgument(server))} -p {FileUtils.EscapeCommandArgument(dbPath)} -o {FileUtils.EscapeCommandArgument(tempDir)} -adviser";
				args += GetCommonArguments();
				await RunExeAsync(args).ConfigureAwait(false);

				var logFilePath = Path.Combine(tempDir, "log.txt");
				ThrowOnError(logFilePath);

				// The map is loaded before the catalog so each document can be rewritten before it
				// reaches the store; any failure while loading it yields an empty map and no
				// document is changed.
				var anonMap = await LoadAdviserAnonMapAsync(tempDir);

				await LoadAdviserCatalogDataAsync(data, adviserImporter, tempDir, anonMap).ConfigureAwait(false);
			}
			finally
			{
				Directory.Delete(tempDir, true);
			}
		}

		private async Task ScanServerAsync(Core.Data data, string server, NodaTime.Instant ts, IProgress<string> progress)
		{
			logger?.LogInformation("Begin ScanServer for {server}", server);

			var outDir = FileUtils.GetTemporaryDirectory();
			// serverCn is used only in progress messages; the tool always receives the full server
			// name.
			var serverCn = NotesUtils.DnParse(server).CN;
			try
			{
				progress?.Report($"Reading catalog on {serverCn}...");
				// Use CatScan to gather a list of all the databases on the server
				var args = $"-s {FileUtils.EscapeCommandArgument(server)} -o {FileUtils.EscapeCommandArgument(outDir)} -catalog";
				args += GetCommonArguments();
				await RunExeAsync(args).ConfigureAwait(false);

				var logFilePath = Path.Combine(outDir, "log.txt");
				ThrowOnError(logFilePath);

				progress?.Report($"Loading catalog data for {serverCn}...");
				// Proecss the catalog
				var catPath = Path.Combine(outDir, "catalog.dxl");
				// Each database is stamped with ts and its own Server item here, before the
				// canonical server name is known.
				await LoadCatalogDataAsync(data, ts, catPath).ConfigureAwait(false);

				// From here on, server holds the prefix taken from the first database path in
				// catalog.dxl rather than the configured name. Deletion marking, the -nab run, the
				// logscan directory and log file registration all use this value.
				server = await LoadCanonicalServerNameAsync(catPath);
				if (string.IsNullOrEmpty(server))
				{
					throw new InvalidOperationException("Unable to retrieve server name from catalog.dxl");
				}

				// Mark all databases not found in the catalog as deleted...
				await MarkDeletedDatabasesAsync(data, server, ts).ConfigureAwait(false);

				progress?.Report($"Reading users on {serverCn}...");
				// The output directory is reused; on success ThrowOnError deleted the previous
				// log.txt, so the log checked next comes from the -nab run.
				args = $"-s {FileUtils.EscapeCommandArgument(server)} -o {FileUtils.EscapeCommandArgument(outDir)} -nab";
				args += GetCommonArguments();
				await RunExeAsync(args).ConfigureAwait(false);

				logFilePath = Path.Combine(outDir, "log.txt");
				ThrowOnError(logFilePath);

				progress?.Report($"Loading user data for {serverCn}...");
				// Process the users
				var userPath = Path.Combine(outDir, "nab.xml");
				await LoadUserDataAsync(data, ts, userPath);

				progress?.Report($"Checking existing usage logs for {serverCn}...");
				string? lastRegisteredRecord;
				// Unregistered zips on disk are registered and committed first. The last
				// registered record for the server is then read from the same session and becomes
				// the -start point of the next log scan.
				using (var session = data.BeginSession())
				{
					// Check to see if we have any logscan files we have not registered, and if so register them
					await CheckRegisteredLogFilesAsync(session, server).ConfigureAwait(false);
					await session.CommitAsync().ConfigureAwait(false);
					logger?.LogTrace("Checked registered log files for {server}", server);

					lastRegisteredRecord = Core.Usage.Usage.GetLastRegisteredRecord(session, server);
				}

				progress?.Report($"Reading usage on {serverCn}...");
				// The scan always reads log.nsf on the canonical server name.
				await RunLogScanAsync(server, "log.nsf", outDir, lastRegisteredRecord).ConfigureAwait(false);

				// Process the log
				var outPath = Path.Combine(outDir, "logscan.txt");
				// Zips logscan.txt into the per-server archive directory, named after ts, and
				// registers it.
				await SaveUsageLogAsync(data, outPath, server, ts).ConfigureAwait(false);

				progress?.Report($"Loading usage data for {serverCn}...");
				// Imports every log file the store reports as pending for this server, including
				// ones left over from earlier runs.
				await ImportUsageLogFilesAsync(data, server, progress).ConfigureAwait(false);
			}
			finally
			{
				Directory.Delete(outDir, true);
			}
			// Reached only when every step succeeded; a failure skips this line after the finally
			// block runs.
			logger?.LogInformation("End ScanServer for {server}", server);
		}

		public async Task RunLogScanAsync(string server, string dbPath, string outputDir, string? lastRegisteredRecord, long? rowLimit = null)
		{
			// An empty server becomes "<Local>" and an empty dbPath becomes "log.nsf" before
			// escaping.
			var args = $"-s {FileUtils.EscapeCommandArgument(string.IsNullOrEmpty(server) ? "<Local>" : server)} -p {FileUtils.EscapeCommandArgument(string.IsNullOrEmpty(dbPath) ? "log.nsf" : dbPath)} -o {FileUtils.EscapeCommandArgument(outputDir)} -logscan";
			if (!string.IsNullOrEmpty(lastRegisteredRecord))
			{
				// Bump the tick after the last registered record to avoid re-processing the last one
				var bumpedTick = BumpTick(lastRegisteredRecord);
				// Without a last registered record no -start is passed.
				args += $" -start {bumpedTick}";
			}
			if (rowLimit != null)
			{
				args += $" -rowLimit {rowLimit}";
			}
			args += GetCommonArguments();
			await RunExeAsync(args).ConfigureAwait(false);

			var logFilePath = Path.Combine(outputDir, "log.txt");
			ThrowOnError(logFilePath);
		}

		private void RunExe(string arguments)
		{
			StartProcess(arguments, out var pi, out var p);
			// The using declaration disposes the Process when the method returns, including when
			// it throws on a nonzero exit code.
			using var process = p;

			p.WaitForExit();
			if (0 != p.ExitCode)
			{
				throw new InvalidOperationException($"{pi.FileName} failed with exit code {p.ExitCode}");
			}
		}

		private async Task RunExeAsync(string arguments)
		{
			StartProcess(arguments, out var pi, out var p);
			using var process = p;

			await p.WaitForExitAsync().ConfigureAwait(false);
			if (0 != p.ExitCode)
			{
				throw new InvalidOperationException($"{pi.FileName} failed with exit code {p.ExitCode}");
			}
		}

		private void StartProcess(string arguments, out ProcessStartInfo pi, out System.Diagnostics.Process p)
		{
			pi = new ProcessStartInfo
			{
				FileName = GetExecutable("CatScan")
			};
			// Ensure the plugin DLLs can be found
			var path = pi.EnvironmentVariables["PATH"] ?? "";
			// EnvironmentVariables starts as a copy of the current process environment;
			// NotesExeDir is prepended with a ';' separator so the tool finds its DLLs there
			// first.
			pi.EnvironmentVariables["PATH"] = Configuration.NotesExeDir + ";" + path;
			if (!string.IsNullOrEmpty(Configuration.IdFilePassword))
			{
				// The password travels as an environment variable, so it stays out of the argument
				// string that is logged below. It is set whenever a password is configured, even
				// without an ID file path.
				pi.EnvironmentVariables["USAGE_NOTES_PASSWORD"] = Configuration.IdFilePassword;
			}
			pi.Arguments = arguments;
			// ProcessStartInfo applies EnvironmentVariables only when UseShellExecute is false.
			pi.UseShellExecute = false;

			logger?.LogInformation("Invoking {exe} with {arguments}", pi.FileName, arguments);

			// Process.Start can return null when no new process is started; that case is turned
			// into an exception.
			p = System.Diagnostics.Process.Start(pi) ?? throw new InvalidOperationException($"{pi.FileName} did not launch");
		}

		private static async Task LoadCatalogDataAsync(Core.Data data, NodaTime.Instant ts, string filePath)
		{
			// FileMode.Open throws if the tool did not produce catalog.dxl.
			using var stream = new FileStream(filePath, FileMode.Open);
			await LoadCatalogDataAsync(data, ts, stream).ConfigureAwait(false);
		}

		private static async Task LoadCatalogDataAsync(Core.Data data, NodaTime.Instant ts, Stream stream)
		{
			await using var session = data.BeginSession();
			await foreach (var doc in LoadCatalogDocumentsAsync(stream).ConfigureAwait(false))
			{
				// Documents without a Server or Pathname item yield null and are skipped without
				// stamping.
				var db = await LoadCatalogDocumentAsync(data, session, doc).ConfigureAwait(false);
				if (db != null)
				{
					// Mark database entry as active, since it was just found in the catalog
					db.InCatalog = true;
					db.LastCataloged = ts;
					// Clearing DeletedAsOf brings back a database that an earlier run had marked
					// deleted once it reappears in the catalog.
					db.DeletedAsOf = null;
				}
			}
		}

		private static async Task LoadUserDataAsync(Core.Data data, NodaTime.Instant ts, string filePath)
		{
			await using var session = data.BeginSession();
			using var stream = new FileStream(filePath, FileMode.Open);

			var settings = new XmlReaderSettings
			{
				Async = true,
				DtdProcessing = DtdProcessing.Ignore
			};
			var rdr = XmlReader.Create(stream, settings);
			try
			{
				await rdr.MoveToContentAsync().ConfigureAwait(false); // move to <namelist>
			}
			catch
			{
				// An empty or unreadable nab.xml makes MoveToContentAsync throw, and the method
				// returns without loading any users.
				return; // allow for no data in file, as it's not an error
			}
			while (!rdr.EOF)
			{
				if (rdr.NodeType == XmlNodeType.Element)
				{
					// Only elements named user or server that carry a name attribute count;
					// MoveToAttribute moves the reader onto that attribute, and the next ReadAsync
					// continues past the element.
					if (rdr.Name == "user" && rdr.MoveToAttribute("name"))
					{
						// The name is passed as read from the file, without the DnCanonicalize
						// step that LoadAdviserCatalogUserAsync applies.
						var user = await data.Catalog.GetUserCreateAsync(session, rdr.Value).ConfigureAwait(false);
						user.IsServer = false;
						user.LastCataloged = ts;
					}
					else if (rdr.Name == "server" && rdr.MoveToAttribute("name"))
					{
						var server = await data.Catalog.GetUserCreateAsync(session, rdr.Value).ConfigureAwait(false);
						server.IsServer = true;
						server.LastCataloged = ts;
					}
				}

				await rdr.ReadAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Only the first document in anonMap.dxl is used. Its json item holds DXL markup whose
		/// first par element in the DXL namespace holds the JSON text, and a missing par gives an
		/// empty object. Any exception, including a missing file, a parse error or a failure in
		/// EnsureAnonMapUniqueness, discards the whole map and returns an empty object.
		/// </summary>
		private static async Task<JsonNode> LoadAdviserAnonMapAsync(string tempDir)
		{
			try
			{
				using var stream = new FileStream(Path.Combine(tempDir, "anonMap.dxl"), FileMode.Open);
				await foreach (var doc in LoadCatalogDocumentsAsync(stream))
				{
					var root = XDocument.Parse(doc["json"]?.Value?.Text[0] ?? "");
					XNamespace ns = "http://www.lotus.com/dxl";
					var json = (root.Root?.Element(ns + "par")?.Value) ?? "{}";
					var anonMap = JsonNode.Parse(json)!;
					EnsureAnonMapUniqueness(anonMap);
					return anonMap;
				}
			}
			catch
			{
			}
			return JsonNode.Parse("{}")!;
		}

		/// <summary>
		/// Requires a "dbs" object whose entries each have a string "path"; otherwise an exception
		/// escapes to the caller's catch. Duplicate paths get a counter appended to the file name,
		/// always built from the original name. For example, three entries with "a.nsf" become
		/// "a.nsf", "a1.nsf" and "a2.nsf". A new name that is already taken moves the counter on
		/// again, and every assigned name is added to the seen set.
		/// </summary>
		private static void EnsureAnonMapUniqueness(JsonNode root)
		{
			var dbs = root["dbs"]!.AsObject()!;
			var seen = new HashSet<string>();
			foreach (var kv in dbs)
			{
				var item = kv.Value!.AsObject()!;
				var orig = item["path"]!.GetValue<string>();
				var path = orig;
				var i = 1;
				while (!seen.Add(path))
				{
					var name = Path.GetFileNameWithoutExtension(orig);
					var ext = Path.GetExtension(orig);
					var dir = Path.GetDirectoryName(orig);
					var last = name + i + ext;
					path = string.IsNullOrEmpty(dir) ? last : Path.Combine(dir, last);
					i++;
				}
				item["path"] = path;
			}
		}

		private static async Task LoadAdviserCatalogDataAsync(Core.Data data, AdviserImporter adviserImporter, string tempDir, JsonNode anonMap)
		{
			using var stream = new FileStream(Path.Combine(tempDir, "catalog.dxl"), FileMode.Open);
			// All documents share one session, which is committed once after the whole file has
			// been read.
			await using var session = data.BeginSession();
			await foreach (var doc in LoadCatalogDocumentsAsync(stream))
			{
				// Anonymization runs before LoadCatalogDocumentAsync, so path normalization
				// applies to the replacement path and the stored record never holds the original
				// path or title.
				AnonymizeAdviserDocument(doc, anonMap);

				// The document's universal ID falls back to an empty string; it is the key under
				// which the importer maps the source document to the new store Id.
				var unid = doc["@documentuniqueid"]?.Value?.NoteRef[0] ?? "";

				if (doc.GetItemValueString("form") == "cDb")
				{
					var db = await LoadCatalogDocumentAsync(data, session, doc);
					if (db != null && unid != null)
					{
						// Adviser documents carry their own LastCataloged, DeletedAsOf and
						// InCatalog values, which replace the scan-time stamping used by
						// LoadCatalogDataAsync.
						LoadAdviserDatabaseFields(doc, db);
						adviserImporter.RegisterDbId(unid, db.Id);
					}
				}
				else if (doc.GetItemValueString("form") == "cUser")
				{
					var user = await LoadAdviserCatalogUserAsync(data, session, doc);
					if (user != null && unid != null)
					{
						LoadAdviserUserFields(doc, user);
						adviserImporter.RegisterUserId(unid, user.Id);
					}
				}
			}
			await session.CommitAsync();
		}

		private static void AnonymizeAdviserDocument(Document doc, JsonNode anonMap)
		{
			var unid = doc["@documentuniqueid"]?.Value?.NoteRef[0] ?? "";

			if (doc.GetItemValueString("form") == "cDb")
			{
				// Database entries are looked up by universal ID under "dbs"; a document without
				// an entry is left unchanged.
				if (anonMap.AsObject()!.TryGetPropertyValue("dbs", out var dbs) && dbs!.AsObject()!.TryGetPropertyValue(unid, out var anon))
				{
					var path = anon!["path"]?.ToString();
					if (!string.IsNullOrEmpty(path))
					{
						// Only non-empty replacement values overwrite the document; an empty path
						// or title keeps the original.
						doc["pathname"].Value = new TextValue(path);
					}
					var title = anon!["title"]?.ToString();
					if (!string.IsNullOrEmpty(title))
					{
						if (doc.TryGetValue("title", out var item))
						{
							item.Value = new TextValue(title);
						}
						else
						{
							// A document without a title item gets a new Title item so the
							// replacement still reaches LoadCatalogDocumentAsync.
							doc["title"] = new Item("Title", new TextValue(title));
						}
					}
				}
			}
			else if (doc.GetItemValueString("form") == "cUser")
			{
				// User entries are looked up under "users" and only the name item is replaced.
				if (anonMap.AsObject()!.TryGetPropertyValue("users", out var users) && users!.AsObject()!.TryGetPropertyValue(unid, out var anon))
				{
					var name = anon!["name"]?.ToString();
					if (!string.IsNullOrEmpty(name))
					{
						doc["name"].Value = new TextValue(name);
					}
				}
			}
		}

		/// <summary>
		/// Only the first database element with a path attribute is examined. For example, the path
		/// "CN=Srv/O=Org!!mail\a.nsf" gives "CN=Srv/O=Org". A path without "!!", a file without
		/// such an element or an unreadable file gives an empty string, and ScanServerAsync then
		/// throws.
		/// </summary>
		private static async Task<string> LoadCanonicalServerNameAsync(string filePath)
		{
			using var stream = new FileStream(filePath, FileMode.Open);

			var settings = new XmlReaderSettings
			{
				Async = true,
				DtdProcessing = DtdProcessing.Ignore
			};
			var rdr = XmlReader.Create(stream, settings);
			try
			{
				await rdr.MoveToContentAsync().ConfigureAwait(false); // move to <databaselist>
			}
			catch
			{
				return string.Empty; // allow for no data in file, as it's not an error
			}
			while (!rdr.EOF)
			{
				if (rdr.NodeType == XmlNodeType.Element)
				{
					if (rdr.Name == "database" && rdr.MoveToAttribute("path"))
					{
						// Format is {SERVER}!!{PATH} so find the server name prefix
						var path = rdr.GetAttribute("path") ?? string.Empty;
						return path.Contains("!!") ? path.Substring(0, path.IndexOf("!!")) : string.Empty;
					}
				}

				await rdr.ReadAsync().ConfigureAwait(false);
			}
			return string.Empty;
		}

		/// <summary>
		/// Each document element is yielded as the reader reaches it, so the caller's stream must
		/// stay open for the whole await foreach; an empty or unreadable file yields nothing.
		/// </summary>
		private static async IAsyncEnumerable<Document> LoadCatalogDocumentsAsync(Stream stream)
		{
			var settings = new XmlReaderSettings
			{
				Async = true,
				DtdProcessing = DtdProcessing.Ignore
			};
			var rdr = XmlReader.Create(stream, settings);
			try
			{
				await rdr.MoveToContentAsync().ConfigureAwait(false); // move to <databaselist>
			}
			catch
			{
				yield break; // allow for no data in file, as it's not an error
			}
			while (!rdr.EOF)
			{
				if (rdr.NodeType == XmlNodeType.Element && rdr.Name == "document")
				{
					yield return await DocLoader.LoadAsync(rdr).ConfigureAwait(false);
				}

				await rdr.ReadAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Returns null when Server or Pathname is blank. Otherwise the matching database is
		/// fetched or created in the session and the catalog fields are copied onto it. InCatalog
		/// and DeletedAsOf are left for the caller to set.
		/// </summary>
		private static async Task<Belroto.Audit.Usage.Core.Catalog.Database?> LoadCatalogDocumentAsync(Core.Data data, IDbSession session, Document doc)
		{
			var server = doc.GetItemValueString("Server");
			var path = doc.GetItemValueString("Pathname");
			if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(path))
			{
				return null;
			}
			// Paths can appear with a variety of suffixes, so they are normalized to the
			// lower-case .nsf version due to the way facilities such as APIUNID work that
			// T-Audit relies on.
			path = NotesUtils.NormalizeDbPath(path);

			var db = await data.Catalog.GetDatabaseCreateAsync(session, server, path);
			db.DbAdminServer = doc.GetItemValueString("DbAdminServer");
			// Casting to int drops any fractional part of the numeric items; DbPercentUsed alone
			// is kept uncast.
			db.RepPriority = (int)doc.GetItemValueNumber("RepPriority");
			db.RepSendDel = doc.GetItemValueBool("RepSendDel");
			db.RepSendTitleAndCatalog = doc.GetItemValueBool("RepSendTitleAndCatalog");
			db.DbTemplateName = doc.GetItemValueString("DbTemplateName");
			db.Title = doc.GetItemValueString("Title");
			db.DbInheritTemplateName = doc.GetItemValueString("DbInheritTemplateName");
			db.DbSize = (int)doc.GetItemValueNumber("DbSize");
			db.AuthorList = doc.GetItemValueTextList("AuthorList", "\t");
			db.DbCreationDate = doc.GetItemValueInstant("DbCreationDate");
			db.DbDesignModified = doc.GetItemValueInstant("DbDesignModified");
			db.DbListInCatalog = doc.GetItemValueBool("DbListInCatalog");
			db.Categories = doc.GetItemValueTextList("Categories", "\t");
			db.DbModifiedDate = doc.GetItemValueInstant("DbModifiedDate");
			db.DbMultiIndexing = doc.GetItemValueBool("DbMultiIndexing");
			db.DbNumDesignDocuments = (int)doc.GetItemValueNumber("DbNumDesignDocuments");
			db.DbNumDocuments = (int)doc.GetItemValueNumber("DbNumDocuments");
			db.DbPercentUsed = doc.GetItemValueNumber("DbPercentUsed");
			db.DbShowInDialog = doc.GetItemValueBool("DbShowInDialog");
			db.DbType = doc.GetItemValueString("DbType");
			db.DbStoragePath = doc.GetItemValueString("DbStoragePath");
			db.ManagerList = doc.GetItemValueTextList("ManagerList", "\t");
			db.NoAccessList = doc.GetItemValueTextList("NoAccessList", "\t");
			db.ReaderList = doc.GetItemValueTextList("ReaderList", "\t");
			db.DesignerList = doc.GetItemValueTextList("DesignerList", "\t");
			db.EditorList = doc.GetItemValueTextList("EditorList", "\t");
			db.DepositorList = doc.GetItemValueTextList("DepositorList", "\t");
			db.RepDisabled = doc.GetItemValueBool("RepDisabled");
			// The replica ID is read from the ReplicaIdText item.
			db.ReplicaId = doc.GetItemValueString("ReplicaIdText");
			return db;
		}

		private static void LoadAdviserDatabaseFields(Document doc, Core.Catalog.Database db)
		{
			db.LastCataloged = doc.GetItemValueInstant("LastCataloged");
			db.DeletedAsOf = doc.GetItemValueInstant("DeletedAsOf");
			// An explicit InCatalog item wins. Otherwise a database never cataloged is out, one
			// never deleted is in, and one with both instants is in only if they differ. For
			// example, equal LastCataloged and DeletedAsOf give false.
			if (doc.ContainsKey("incatalog"))
			{
				db.InCatalog = doc.GetItemValueBool("InCatalog");
			}
			else
			{
				db.InCatalog = db.LastCataloged == null ? false : db.DeletedAsOf == null ? true : db.LastCataloged != db.DeletedAsOf;
			}
		}

		/// <summary>
		/// Only the source LastCataloged is copied; IsServer has already been set in
		/// LoadAdviserCatalogUserAsync.
		/// </summary>
		public static void LoadAdviserUserFields(Document doc, User user)
		{
			user.LastCataloged = doc.GetItemValueInstant("LastCataloged");
		}

		private static async Task MarkDeletedDatabasesAsync(Core.Data data, string server, NodaTime.Instant ts)
		{
			// Runs in its own session, separate from the one used to load the catalog.
			using var session = data.BeginSession();
			await data.Catalog.MarkDeletedDatabasesAsync(session, server, ts);
		}

		private static async Task<User?> LoadAdviserCatalogUserAsync(Core.Data data, IDbSession session, Document doc)
		{
			var name = doc.GetItemValueString("Name");
			if (string.IsNullOrWhiteSpace(name))
			{
				return null;
			}
			// Names are canonicalized before lookup so the same user found in different forms maps
			// to one record.
			name = NotesUtils.DnCanonicalize(name);

			// A Type value of 8 sets IsServer; any other value clears it.
			var isServer = 8 == (int)doc.GetItemValueNumber("Type");

			var user = await data.Catalog.GetUserCreateAsync(session, name);
			user.IsServer = isServer;

			return user;
		}

		private async Task SaveUsageLogAsync(Core.Data data, string inPath, string server, NodaTime.Instant ts)
		{
			// The directory key is the canonical server name after FileUtils.EncodeServer;
			// CheckRegisteredLogFilesAsync and ImportUsageLogFilesAsync build the same path.
			var logscanDir = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "logscan", FileUtils.EncodeServer(server));
			Directory.CreateDirectory(logscanDir);

			// Zip the file
			var file = Path.Combine(logscanDir, ts.ToString("yyyyMMddHHmmss", null) + ".zip");
			using (var zipStream = new FileStream(file, FileMode.Create))
			using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
			{
				// The entry keeps the name logscan.txt, which is the entry DietParseAsync looks
				// for.
				var entry = archive.CreateEntry(Path.GetFileName(inPath), CompressionLevel.Optimal);
				using (var entryStream = entry.Open())
				using (var fileStream = File.OpenRead(inPath))
				{
					await fileStream.CopyToAsync(entryStream);
				}
			}

			// Register the usage log file
			using var session = data.BeginSession();
			await RegisterLogFileAsync(server, file, session);
		}

		/// <summary>
		/// Expects at least 16 hex digits: the first 8 count days and the next 8 count hundredths
		/// of a second within the day. For example, "0000ABCD00000010" becomes "0000ABCD00000011".
		/// "0000ABCD0083D5FF" (low 8639999) rolls over to "0000ABCE00000000". Output is upper-case
		/// hex, and any parse failure returns the input unchanged.
		/// </summary>
		static private string BumpTick(string lastRegisteredRecord)
		{
			try
			{
				var high = int.Parse(lastRegisteredRecord[..8], System.Globalization.NumberStyles.HexNumber);
				var low = int.Parse(lastRegisteredRecord.Substring(8, 8), System.Globalization.NumberStyles.HexNumber);

				// if we were at the highest tick for the day, the next tick is the first of the following day. This is for safety and
				// otherwise wouldn't occur today, since logscan is being run at the moment
				++low;
				if (8640000 <= low) // 60*60*24*100 ticks equals midnight
				{
					++high;
					low = 0;
				}

				return high.ToString("X8") + low.ToString("X8");
			}
			catch
			{
				// something was wrong scanning the existing record tick, hopefully start=<null> will work
				return lastRegisteredRecord;
			}
		}

		private async Task CheckRegisteredLogFilesAsync(IDbSession session, string server)
		{
			// The scope object wraps the method in MethodScopeLogger using the logger field.
			using var scope = new MethodScopeLogger(logger, nameof(CheckRegisteredLogFilesAsync));

			// Get the directory where the usage log files from this server are kept
			var localDir = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "logscan", FileUtils.EncodeServer(server));
			if (!Directory.Exists(localDir))
			{
				return;
			}

			// Find all the log files
			logger?.LogTrace("Checking registered logscan files in {outDir}", localDir);
			var files = Directory.GetFiles(localDir, "*.zip");
			foreach (var file in files)
			{
				logger?.LogTrace("Checking logscan file {file}", file);
				// Look for a corresponding record
				var logFile = Core.Usage.Usage.GetLogFile(session, server, Path.GetFileName(file));
				if (logFile == null)
				{
					// A zip that cannot be parsed stays unregistered, so it is retried on every
					// later check.
					await RegisterLogFileAsync(server, file, session);
				}
			}
			// NOTE: Deliberately not committing here. The caller will commit the session after the
			// log files have been checked as this is all part of one database transaction.
		}

		private static async Task ImportUsageLogFilesAsync(Core.Data data, string server, IProgress<string> progress)
		{
			var serverCn = NotesUtils.DnParse(server).CN;
			// Get the directory where the usage log files from this server are kept
			var localDir = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "logscan", FileUtils.EncodeServer(server));
			if (!Directory.Exists(localDir))
			{
				// A missing archive directory ends the import even if the store lists pending
				// files for the server.
				return;
			}

			// Query for log files that need to be imported
			List<LogFile> logFiles;
			// The pending list is read in a short session that is closed before any import starts;
			// each LogFileImporter works from the data object itself.
			using (var session = data.BeginSession())
			{
				logFiles = await Core.Usage.Usage.GetLogFilesToImportAsync(session, server);
			}

			// Loop while there are still log files to import
			foreach (var logFile in logFiles)
			{
				progress?.Report($"Importing log file {logFile.FileName} for server {serverCn}...");
				var importer = new LogFileImporter(data, logFile);
				await importer.ImportLogFileAsync();
			}
		}

		private async Task RegisterLogFileAsync(string server, string file, IDbSession session)
		{
			logger?.LogTrace("Registering logscan file {file} for server {server}", file, server);
			try
			{
				var (firstRecordTime, lastRecordTime) = await DietParseAsync(file);
				// The record is only added to the caller's session; committing it is up to the
				// caller.
				session.Add(new LogFile
				{
					Server = server,
					FileName = Path.GetFileName(file),
					FirstRecordTime = firstRecordTime,
					LastRecordTime = lastRecordTime
				});
				logger?.LogTrace("Registered logscan file {file} for server {server} with first record time {firstRecordTime} and last record time {lastRecordTime}", file, server, firstRecordTime, lastRecordTime);
			}
			catch (Exception)
			{
				// downstream code generating the zip file may have gone smack into some limit, leaving the files corrupt
				logger?.LogWarning("Unable to parse logscan file {file} for server {server}, not registering", file, server);
			}
		}

		private static async Task<(string firstRecordTime, string lastRecordTime)> DietParseAsync(string filePath)
		{
			using var zip = ZipFile.OpenRead(filePath);
			// An archive without a logscan.txt entry throws FileNotFoundException, which
			// RegisterLogFileAsync catches.
			var entry = zip.GetEntry("logscan.txt") ?? throw new FileNotFoundException("Log file entry not found in zip archive.", filePath);
			using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
			return await DietParseAsync(reader);
		}

		/// <summary>
		/// Reads every row and takes column 6 (the seventh field) from the first and last rows. An
		/// empty file returns two empty strings, and a single row returns the same value twice.
		/// With leaveOpen false, disposing the CSV reader also disposes the StreamReader.
		/// </summary>
		public static async Task<(string firstRecordTime, string lastRecordTime)> DietParseAsync(StreamReader reader)
		{
			var firstRecordTime = "";
			var lastRecordTime = "";

			using var csv = new CsvHelper.CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture, leaveOpen: false);
			// If the first row is a valid RECORDTIME entry, record both first and last -- otherwise, advance to the last valid record
			if (await csv.ReadAsync()) firstRecordTime = lastRecordTime = csv.GetField<string>(6)!;
			while (await csv.ReadAsync()) lastRecordTime = csv.GetField<string>(6)!;

			return (firstRecordTime, lastRecordTime);
		}

		private static string GetCommonArguments()
		{
			// Each option begins with a space so the result can be appended directly to an
			// argument string; with nothing configured it is empty.
			var args = "";

			if (!string.IsNullOrEmpty(Configuration.NotesIniPath))
			{
				// The ini path is passed as one escaped argument prefixed with "=".
				args += " " + FileUtils.EscapeCommandArgument("=" + Configuration.NotesIniPath);
			}
			// -id is added only when both the ID file path and its password are set.
			if (!string.IsNullOrEmpty(Configuration.IdFilePath) && !string.IsNullOrEmpty(Configuration.IdFilePassword))
			{
				args += $" -id {FileUtils.EscapeCommandArgument(Configuration.IdFilePath)}";
				// NOTE: The environment variable is not escaped, we're relying on the fact that
				// the application always sets environment variables (including password) via
				// ProcessStartInfo environment variable handling rather than manually manipulating
				// the command line read by the process via GetCommandLine().
			}
			return args;
		}

		/// <summary>
		/// The first line starting with "#ERROR# - " throws with the text after that 10-character
		/// prefix, and a line ending in "1A5)" is reported as an ini file failure. With no error
		/// lines the log is deleted. An IOException, such as a missing log file, is ignored and
		/// counts as success.
		/// </summary>
		private static void ThrowOnError(string logFilePath)
		{
			try
			{
				foreach (var line in File.ReadLines(logFilePath, Encoding.UTF8))
				{
					if (line.StartsWith("#ERROR# - "))
					{
						var msg = line[10..];
						if (line.EndsWith("1A5)"))
						{
							msg = "Notes initialization failed: Unable to open ini file '" + Configuration.NotesIniPath + "'. Please verify ini file location.";
						}

						throw new InvalidOperationException(msg);
					}
				}

				File.Delete(logFilePath); // NOTE: We can try deleting this because there are no errors
			}
			catch (IOException)
			{
			}
		}

		private static string[] LoadServers(string filePath)
		{
			try
			{
				// ReadAllLines returns every line, including blank ones, as a server name.
				return File.ReadAllLines(filePath, Encoding.UTF8);
			}
			catch (IOException)
			{
				return [];
			}
		}

		/// <summary>
		/// Returns CatScan64.exe when nnotes.dll in NotesExeDir is a 64-bit DLL, otherwise
		/// CatScan.exe. The name has no directory and is worked out again for each process start.
		/// </summary>
		static private string GetExecutable(string rootName)
		{
			var path = Path.Combine(Configuration.NotesExeDir, "nnotes.dll");
			return rootName + (FileUtils.IsUnmanagedDll64Bit(path) ? "64" : "") + ".exe";
		}

	}
}
