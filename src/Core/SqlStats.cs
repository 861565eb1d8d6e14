namespace Belroto.Audit.Usage.Core;

/// <summary>
/// Stored statistics about the main sqlite database file.
/// </summary>
public class SqlStats
{
    /// <summary>
    /// Path to the database file.
    /// </summary>
    public string Path
    {
        get; set;
    }

    /// <summary>
    /// Size of the database file in bytes.
    /// </summary>
    public long Size
    {
        // Size is a long so that files over 2 GiB fit. The row counts are int.
        get; set;
    }

    /// <summary>
    /// Number of rows in the DbCount table.
    /// </summary>
    public int DbCount
    {
        get; set;
    }

    /// <summary>
    /// Number of rows in the DbUserDay table.
    /// </summary>
    public int DbUserDayCount
    {
        get; set;
    }

    /// <summary>
    /// Number of rows in the UserCount table.
    /// </summary>
    public int UserCount
    {
        get; set;
    }
}
