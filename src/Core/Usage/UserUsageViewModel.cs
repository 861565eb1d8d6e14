/*
 * Plain data shapes for a per-user usage view. A summary row sits alongside per-database and
 * per-server rows, and each row splits its counts into Count and WebCount with a last-used date;
 * User bundles them together.
 */
using System.Collections.Generic;

namespace Belroto.Audit.Usage.Core.Usage;

public class UserSummary
{
    public int Id { get; set; }

    public string Name { get; set; }

    public long TotalCount { get; set; }

    public int DistinctServers { get; set; }

    /// <summary>
    /// Nullable here, unlike the LastUsed of the per-database and per-server rows.
    /// </summary>
    public NodaTime.LocalDate? LastUsed { get; set; }
}

public class User
{
    // for binding the summary
    public UserSummary UserSummary { get; set; }

    // for binding the network
    public List<UserDatabaseCount> Databases { get; set; }

    public List<UserServerCount> Servers { get; set; }
}

public class UserDatabaseCount
{
    public string Server { get; set; }
    
    public string Pathname { get; set; }

    public long Count { get; set; }

    public long WebCount { get; set; }

    public NodaTime.LocalDate LastUsed { get; set; }
}

public class UserServerCount
{
    public string Server { get; set; }

    public long Count { get; set; }

    public long WebCount { get; set; }

    public NodaTime.LocalDate LastUsed { get; set; }
}
