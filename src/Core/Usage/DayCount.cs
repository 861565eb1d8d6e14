/*
 * Per-day counts for one database and user, split into Count and WebCount and keyed by database
 * id, user id and date.
 */
namespace Belroto.Audit.Usage.Core.Usage;

public class DayCount
{
    public Catalog.Database Database { get; set; }

    public int DatabaseId { get; set; }

    public Catalog.User User { get; set; }

    public int UserId { get; set; }

    public long Count { get; set; }

    public long WebCount { get; set; }

    public NodaTime.LocalDate Date { get; set; }
}
