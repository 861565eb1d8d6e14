using Belroto.Audit.Usage.Core;
using Xunit;
using Belroto.Audit.Usage.Util;
using Microsoft.EntityFrameworkCore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belroto.Audit.Usage.Tests;

/// <summary>
/// Points the program's folder (local application data) at a new temporary folder for one test,
/// and opens the program's database there as App does.
/// </summary>
public sealed class ProgramFolder : IDisposable
{
    /// <summary>
    /// Captured before the constructor overwrites it, so Dispose can put back the earlier value,
    /// including its being unset.
    /// </summary>
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public ProgramFolder()
    {
        Root = Directory.CreateTempSubdirectory("usage-test").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public string Root { get; }

    public static Data OpenData()
    {
        var file = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "usage.db");
        // Pooling is off so that no connection keeps the file open when Dispose deletes the
        // folder.
        var options = new DbContextOptionsBuilder<UsageDbContext>().UseSqlite("Data Source=" + file + ";Pooling=False", x => x.UseNodaTime()).Options;
        return new Data(new UsageDbContextFactory(options));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(Root, true);
    }
}
