/*
 * Builds the database-level SQL: one row per included database, optionally left-joined to usage
 * totals per database.
 */
namespace Belroto.Audit.Usage.Reports;
internal class DatabaseDataProvider : SqlDataProvider {
    public DatabaseDataProvider(Core.Data data, DataExport dataExport) : base(data, dataExport) {
    }

    protected override string BuildSql(string select, string usageSelect, string orderBy, string where) {
        string joins = string.Empty;
        // With usage columns, user filtering is added to the caller's filter: "" becomes "WHERE
        // u2.include AND NOT u2.isserver", while an existing WHERE gets " AND …". usageSelect is
        // appended right after databaseid, so it must start with its own comma. LEFT JOIN keeps
        // databases without usage.
        if(usageSelect.Length > 0) {
            where += (string.IsNullOrEmpty(where) ? "WHERE " : " AND ") + "u2.include AND NOT u2.isserver";
            joins = $"LEFT JOIN (SELECT databaseid{usageSelect} FROM daycounts dc2 JOIN users u2 ON dc2.userid=u2.id {where} GROUP BY databaseid) dc ON dc.databaseid = d.id";
        }
        if(orderBy.Length > 0) {
            orderBy = orderBy.Insert(0, "ORDER BY ");
        }
        return $"SELECT {select} FROM databases d {joins} WHERE d.include {orderBy}";
    }
}
