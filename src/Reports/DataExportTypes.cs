/*
 * Choices for an export: its output format, row selection, date range and unit, and CSV separator.
 */
namespace Belroto.Audit.Usage.Reports;
public enum OutputType {
    Csv
}

public enum SelectionType {
    Database,
    User,
    Detail
}

public enum DateRangeType {
    All,
    Last,
    Custom
}

public enum LastDateUnit {
    Year,
    Month,
    Day
}

public enum CsvSeparator {
    Comma,
    Tab
}
