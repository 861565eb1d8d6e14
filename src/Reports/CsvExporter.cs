/*
 * Writes an export as CSV: an optional header of column titles, then each rendered row from the
 * data provider, one record per row. The CsvWriter is created in ExportAsync but only disposed,
 * and so flushed and closed, in Dispose, so callers must dispose the exporter after the export
 * finishes.
 */
using CsvHelper;
using CsvHelper.Configuration;

using NodaTime.Text;

using System.Globalization;
using System.IO;
using System.Text;

namespace Belroto.Audit.Usage.Reports;
internal class CsvExporter : IDataExporter, IDisposable {
    private readonly DataExport dataExport;
    private readonly IDataProvider dataProvider;
    private bool disposedValue;
    private CsvWriter? writer;

    public CsvExporter(DataExport dataExport, IDataProvider dataProvider) {
        this.dataExport = dataExport;
        this.dataProvider = dataProvider;
    }

    public async Task ExportAsync(IProgress<string>? progress, CancellationToken ct) {
        // Throws when no output path was set.
        ArgumentNullException.ThrowIfNull(dataExport.CsvConfiguration.Path);
        // Invariant culture keeps numbers and dates independent of the user's regional settings;
        // without the Tab case the delimiter stays CsvHelper's comma.
        var config = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture);
        if(dataExport.CsvConfiguration.Separator == CsvSeparator.Tab) {
            config.Delimiter = "\t";
        }
        // Overwrites any existing file and writes UTF-8 with a byte-order mark.
        writer = new CsvWriter(new StreamWriter(dataExport.CsvConfiguration.Path, false, Encoding.UTF8), config);
        if(dataExport.CsvConfiguration.IncludeHeader) {
            // Header cells follow the provider's column order, which matches the order of each
            // rendered row.
            foreach(var header in dataProvider.Columns.Select(column => column.Title)) {
                writer.WriteField(header);
            }
            await writer.NextRecordAsync();
        }

        progress?.Report("Preparing data");
        // "Writing data" is reported once, when the first row arrives; with no rows only
        // "Preparing data" is reported.
        var first = true;
        // The token reaches only the row enumeration; cancelling stops row production, not the
        // header write.
        await foreach(List<object> row in dataProvider.GetRenderedRowsAsync(ct: ct)) {
            if(first) {
                progress?.Report("Writing data");
                first = false;
            }
            foreach(var item in row) {
                writer.WriteField(item);
            }
            await writer.NextRecordAsync();
        }
    }

    protected virtual void Dispose(bool disposing) {
        if(!disposedValue) {
            if(disposing) {
                writer?.Dispose();
            }
            disposedValue = true;
        }
    }

    /// <summary>
    /// Disposing twice is harmless because disposedValue guards the writer.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
