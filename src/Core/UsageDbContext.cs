/*
 * Entity Framework Core context over catalog tables (databases, users, agents) and usage tables
 * (per-day user and agent counts, log files). A factory builds new contexts from one shared
 * options object.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Belroto.Audit.Usage.Core.Catalog;
using Belroto.Audit.Usage.Core.Usage;

namespace Belroto.Audit.Usage.Core;

public class UsageDbContextFactory : IDbContextFactory<UsageDbContext>
{
    private readonly DbContextOptions<UsageDbContext> options;

    public UsageDbContextFactory(DbContextOptions<UsageDbContext> options)
    {
        this.options = options;
    }

    public UsageDbContext CreateDbContext()
    {
        return new UsageDbContext(options);
    }
}

public class UsageDbContext : DbContext
{
    public UsageDbContext(DbContextOptions<UsageDbContext> options) : base(options)
    {
    }

    // catalog
    public DbSet<Catalog.Database> Databases { get; set; }
    
    public DbSet<Catalog.User> Users { get; set; }
    
    public DbSet<Agent> Agents { get; set; }

    // usage
    public DbSet<DayCount> DayCounts { get; set; }
    
    public DbSet<AgentDayCount> AgentDayCounts { get; set; }
    
    public DbSet<LogFile> LogFiles { get; set; }

    /// <summary>
    /// Sends the SQL text as given, loads every returned row into a list and returns the first one,
    /// or default(T) when there are none.
    /// </summary>
    public T SingleValueQueryRaw<T>(string query)
    {
        return Database.SqlQueryRaw<T>(query).ToList().FirstOrDefault();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Composite keys allow one DayCount row per database, user and date, and likewise one
        // AgentDayCount row per agent; a log file is identified by server plus file name.
        modelBuilder.Entity<DayCount>().HasKey(dc => new { dc.DatabaseId, dc.UserId, dc.Date });

        modelBuilder.Entity<AgentDayCount>().HasKey(adc => new { adc.DatabaseId, adc.AgentId, adc.Date });

        modelBuilder.Entity<LogFile>().HasKey(lf => new { lf.Server, lf.FileName });
    }
}
