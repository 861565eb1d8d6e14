/*
 * Per-day count for one database and agent; UsageDbContext keys it by database id, agent id and
 * date.
 */
namespace Belroto.Audit.Usage.Core.Usage;

public class AgentDayCount
{
    public Catalog.Database Database { get; set; }

    public int DatabaseId { get; set; }

    public Catalog.Agent Agent { get; set; }

    public int AgentId { get; set; }

    public long Count { get; set; }

    public NodaTime.LocalDate Date { get; set; }
}
