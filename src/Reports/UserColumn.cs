/*
 * Column for user-level exports; usage-expression columns read from "dc.", the rest from the users
 * alias "u.".
 */
namespace Belroto.Audit.Usage.Reports;
public class UserColumn : BaseColumn {
    public UserColumn(string title, string category,
                      ColumnType columnType = ColumnType.Text,
                      string? sqlColumn = null,
                      string? sqlUsageExpression = null) : base(title, category, columnType, sqlColumn, sqlUsageExpression) {
    }

    public override string Prefix {
        get {
            if(!string.IsNullOrEmpty(UsageExpression)) {
                return "dc.";
            }
            return "u.";
        }
    }
}
