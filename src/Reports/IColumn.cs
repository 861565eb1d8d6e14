/*
 * A report column: display title and category, its SQL source, prefix and usage expression, its
 * sort, and how it renders values and sets up an SdcColumn.
 */
namespace Belroto.Audit.Usage.Reports;
public interface IColumn {
    string Title { get; }
    string Category { get; }
    ColumnType ColumnType { get; }
    string AvailableKey { get; }
    string SqlColumn { get; }
    string Prefix { get; }
    string? UsageExpression { get; }
    ColumnSort ColumnSort { get; set; }
    bool CanRemove { get; set; }

    object? RenderValue(object value, bool renderAsText);
    void ConfigureSdcColumn(SdcColumn sdcColumn);
}

public enum ColumnType {
    Text,
    Name,
    Number,
    DateTime
}

public enum ColumnSort {
    None,
    Ascending,
    Descending
}
