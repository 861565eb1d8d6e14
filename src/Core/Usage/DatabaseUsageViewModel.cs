/*
 * Plain data shapes for a per-database usage view: a summary row, per-user, per-agent and per-day
 * breakdowns, and a Database object that bundles a summary with those lists and with agent and
 * server totals. Only DatabaseDayCount computes anything: it sums its counters and formats a month
 * label.
 */
namespace Belroto.Audit.Usage.Core.Usage;

public class DatabaseSummary
{
    public int Id { get; set; }

    public string Server { get; set; }

    public string Pathname { get; set; }

    public string Title { get; set; }

    public long Count { get; set; }

    public long WebCount { get; set; }

    public int UniqueDays { get; set; }

    public int UniqueUsers { get; set; }

    public NodaTime.LocalDate? LastUsed { get; set; }
}

public class Database
{
    public DatabaseSummary DatabaseSummary { get; set; }
    
    // agents
    public long AgentCount { get; set; }
    
    public int AgentUniqueDays { get; set; }
    
    // servers
    public long ServerCount { get; set; }
    
    public int ServerUniqueDays { get; set; }

    public System.Collections.Generic.List<DatabaseUserCount> Users { get; set; }
    
    public System.Collections.Generic.List<DatabaseAgentCount> Agents { get; set; }

    public System.Collections.Generic.List<DatabaseDayCount> Days { get; set; }
}

public class DatabaseUserCount
{
    public string Name { get; set; }
    
    public long Count { get; set; }
    
    public long WebCount { get; set; }
    
    public NodaTime.LocalDate LastUsed { get; set; }
}

public class DatabaseAgentCount
{
    public string Name { get; set; }
    
    public long Count { get; set; }
}

public class DatabaseDayCount
{
    public NodaTime.LocalDate Date { get; set; }
    
    public long Count { get; set; }
    
    public long WebCount { get; set; }

    /// <summary>
    /// Adds the two counters; for example, Count 12 and WebCount 3 give 15.
    /// </summary>
    public long TotalCount => Count + WebCount;

    /// <summary>
    /// Gives the month number and two-digit year, joined by the current culture's date separator,
    /// so every day of one month gets the same label.
    /// </summary>
    public string Month => Date.ToString("M/yy", System.Globalization.CultureInfo.CurrentCulture);
}
