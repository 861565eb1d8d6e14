using Belroto.Audit.Usage.Adviser;

namespace Belroto.Audit.Usage.Services
{
	/// <summary>
	/// The operations that run Notes-CatScan against the configured servers.
	/// </summary>
	internal interface INotesService
	{
		Task ScanServersAsync(Core.Data data, IProgress<string> progress);

		IEnumerable<string> ListServers();

		Task ImportAdviserCatalogAsync(Core.Data data, AdviserImporter adviserImporter);

		/// <summary>
		/// An empty server scans locally and an empty dbPath means log.nsf. A record id makes the
		/// scan resume after that record.
		/// </summary>
		Task RunLogScanAsync(string server, string dbPath, string outputDir, string? lastRegisteredRecord, long? rowLimit = null);
	}
}
