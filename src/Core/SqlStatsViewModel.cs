namespace Belroto.Audit.Usage.Core;

/// <summary>
/// Passes SqlStats to the UI with numbers formatted as strings.
/// </summary>
public class SqlStatsViewModel : Telerik.Windows.Controls.ViewModelBase
{
    /// <summary>
    /// The reference is held, but changes to it raise no PropertyChanged, so the UI keeps the
    /// values it read when binding.
    /// </summary>
    private SqlStats stats;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="stats">DTO</param>
    public SqlStatsViewModel(SqlStats stats)
    {
        this.stats = stats;
    }

    /// <summary>
    /// Path to the database file displayed in the UI.
    /// </summary>
    public string Connection
    {
        get => this.stats.Path;
    }

    /// <summary>
    /// Size of the database file in bytes.
    /// </summary>
    public string Size
    {
        // "N0" formats with the current culture. For example, 1234567 shows as "1,234,567" under
        // en-US.
        get => this.stats.Size.ToString("N0");
    }

    /// <summary>
    /// Number of rows in the DbCount table.
    /// </summary>
    public string DbCount
    {
        get => this.stats.DbCount.ToString("N0");
    }

    /// <summary>
    /// Number of rows in the UserCount table.
    /// </summary>
    public string UserCount
    {
        get => this.stats.UserCount.ToString("N0");
    }

    /// <summary>
    /// Number of rows in the DbUserDay table.
    /// </summary>
    public string DbUserDayCount
    {
        get => this.stats.DbUserDayCount.ToString("N0");
    }
}
