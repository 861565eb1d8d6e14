namespace Belroto.Audit.Usage.LogConvert;

/// <summary>
/// Settings for the log convert dialog.
/// </summary>
public class LogConvert
{
    /// <summary>
    /// The server holding the log database.
    /// </summary>
    public string DbServer { get; set; } = string.Empty;
    /// <summary>
    /// Path of the log database.
    /// </summary>
    public string DbPath { get; set; } = string.Empty;
    /// <summary>
    /// Directory that receives the converted archives.
    /// </summary>
    public string DestinationDirectory { get; set; } = string.Empty;
}
