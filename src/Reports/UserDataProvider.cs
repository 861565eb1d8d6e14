/*
 * Builds the user report's SQL, returning one row per included user that is not a server, with
 * usage aggregates joined from day counts.
 */
namespace Belroto.Audit.Usage.Reports;
internal class UserDataProvider : SqlDataProvider {
    public UserDataProvider(Core.Data data, DataExport dataExport) : base(data, dataExport) {
    }

    protected override string BuildSql(string select, string usageSelect, string orderBy, string where) {
        string joins = string.Empty;
        // Day counts are summed per user in a subquery limited to included databases, and the LEFT
        // JOIN keeps users who have none. A where of "WHERE x" becomes "WHERE x AND d2.include".
        // usageSelect is appended directly after userid, so it must begin with its own comma.
        if(usageSelect.Length > 0) {
            where += (string.IsNullOrEmpty(where) ? "WHERE " : " AND ") + "d2.include";
            joins = $"LEFT JOIN (SELECT userid{usageSelect} FROM daycounts dc2 JOIN databases d2 ON dc2.databaseid=d2.id {where} GROUP BY userid) dc ON dc.userid = u.id";
        }
        if(orderBy.Length > 0) {
            orderBy = orderBy.Insert(0, "ORDER BY ");
        }
        return $"SELECT {select} FROM users u {joins} WHERE u.include AND NOT u.isserver {orderBy}";
    }
}
