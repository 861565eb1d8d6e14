using Belroto.Audit.Usage.Services;

namespace Belroto.Audit.Usage.Adviser;

/// <summary>
/// Imports an Adviser catalog into the catalog, keeping which Adviser document became which database or user.
/// </summary>
public class AdviserImporter(AdviserImport adviserImport)
{
    private readonly Dictionary<string, int> dbIds = [];
    private readonly Dictionary<string, int> userIds = [];

    /// <summary>
    /// What to import.
    /// </summary>
    public AdviserImport AdviserImport { get; } = adviserImport;

    public void RegisterDbId(string unid, int id) => dbIds[unid] = id;

    public void RegisterUserId(string unid, int id) => userIds[unid] = id;

    /// <summary>
    /// Performs the import.
    /// </summary>
    public async Task ImportAsync(Core.Data data)
    {
        await new Notes().ImportAdviserCatalogAsync(data, this).ConfigureAwait(false);
    }
}
