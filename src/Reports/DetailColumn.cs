/*
 * Column for detail rows; it always reads from the "dc." alias, with or without a usage
 * expression.
 */
namespace Belroto.Audit.Usage.Reports;
public class DetailColumn : BaseColumn {
    public DetailColumn(string title, string category,
                          ColumnType columnType = ColumnType.Text,
                          string? sqlColumn = null,
                          string? sqlUsageExpression = null) : base(title, category, columnType, sqlColumn, sqlUsageExpression) {
    }

    public override string Prefix { get => "dc."; }
}
