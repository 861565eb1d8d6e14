namespace Belroto.Audit.Usage.Adviser;

/// <summary>
/// Settings for the Adviser import dialog.
/// </summary>
public class AdviserImport
{
    /// <summary>
    /// The server holding the Adviser catalog; empty for a local database.
    /// </summary>
    public string DbServer { get; set; } = string.Empty;
    /// <summary>
    /// Path of the Adviser catalog database.
    /// </summary>
    public string DbPath { get; set; } = string.Empty;
}
