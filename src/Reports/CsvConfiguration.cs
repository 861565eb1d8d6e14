/*
 * Options for one CSV export: output path, separator, and whether a header row is written.
 */
namespace Belroto.Audit.Usage.Reports;
public class CsvConfiguration {
    public CsvConfiguration() {
        // New exports default to comma-separated with a header row.
        Separator = CsvSeparator.Comma;
        IncludeHeader = true;
    }

    public string? Path { get; set; }
    public CsvSeparator Separator { get; set; }
    public bool IncludeHeader { get; set; }
}
