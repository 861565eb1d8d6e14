/*
 * Providers expose their columns and stream rendered rows, each row a list of values; exporters
 * run an export with progress and cancellation.
 */
namespace Belroto.Audit.Usage.Reports;
public interface IDataProvider {
    IEnumerable<IColumn> Columns { get; }

    IAsyncEnumerable<List<object>> GetRenderedRowsAsync(IProgress<string>? progress = null, CancellationToken ct = default, bool renderAsText = false);
}

public interface IDataExporter {
    Task ExportAsync(IProgress<string>? progress, CancellationToken ct);
}
