/*
 * Column definitions for exports. BaseColumn holds a column's title, category, type and SQL
 * pieces, and turns raw values into output. Subclasses only choose the table alias placed before
 * the column in SQL: the usage-join alias "dc." for columns with a usage expression, otherwise
 * their own table's alias.
 */
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Reports;
public abstract class BaseColumn : IColumn {
    protected BaseColumn(string title, string category, ColumnType columnType, string? sqlColumn, string? sqlUsageExpression) {
        Title = title;
        Category = category;
        ColumnType = columnType;
        // Without an explicit SQL column the title is used as the column name.
        SqlColumn = sqlColumn ?? title;
        UsageExpression = sqlUsageExpression;
        CanRemove = true;
    }

    public string Title { get; }

    public string Category { get; }
    public ColumnType ColumnType { get; }

    /// <summary>
    /// Key used to find a column in saved configurations, e.g. category "Users" and title "Name"
    /// give "Users/Name".
    /// </summary>
    public string AvailableKey { get => Category + "/" + Title; }

    public string SqlColumn { get; }
    public abstract string Prefix { get; }
    public string? UsageExpression { get; }

    public ColumnSort ColumnSort { get; set; }
    public bool CanRemove { get; set; }

    /// <summary>
    /// Name columns are abbreviated through NotesUtils.DnAbbreviate, with null passed as an empty
    /// string; other values pass through, null becoming "".
    /// </summary>
    public object? RenderValue(object value, bool renderAsText) {
        if(ColumnType == ColumnType.Name) {
            return NotesUtils.DnAbbreviate(value?.ToString() ?? "");
        }
        return value ?? "";
    }

    public void ConfigureSdcColumn(SdcColumn sdcColumn) {
    }
}

public class DatabaseColumn : BaseColumn {
    public DatabaseColumn(string title, string category,
                          ColumnType columnType = ColumnType.Text,
                          string? sqlColumn = null,
                          string? sqlUsageExpression = null) : base(title, category, columnType, sqlColumn, sqlUsageExpression) {
    }

    public override string Prefix {
        get {
            // "dc." is the alias of the aggregated usage join in DatabaseDataProvider; plain
            // columns read from databases as "d.".
            if(!string.IsNullOrEmpty(UsageExpression)) {
                return "dc.";
            }
            return "d.";
        }
    }
}
