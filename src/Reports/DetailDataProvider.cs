/*
 * Builds the SQL for detail rows: a grouped subquery aggregates usage per database and user from
 * daycounts, limited to included databases and included non-server users, and the outer query
 * joins the database or user tables only when the select list references them.
 */
using System;
using System.Linq;
using Belroto.Audit.Usage.Core;

namespace Belroto.Audit.Usage.Reports;

internal class DetailDataProvider : SqlDataProvider
{
    public DetailDataProvider(Data data, DataExport dataExport) : base(data, dataExport)
    {
    }

    protected override string BuildSql(string select, string usageSelect, string orderBy, string where)
    {
        where += (string.IsNullOrEmpty(where) ? "WHERE " : " AND ") + "d2.include AND u2.include AND NOT u2.isserver";

        var queryPart = $"(SELECT databaseid, userid{usageSelect} FROM daycounts dc2 JOIN databases d2 ON dc2.databaseid=d2.id JOIN users u2 ON dc2.userid=u2.id {where} GROUP BY databaseid, userid) dc";

        if(select.Contains("d.")) queryPart += " JOIN databases d ON d.id = dc.databaseid";
        if(select.Contains("u.")) queryPart += " JOIN users u ON u.id = dc.userid";

        if (0 < orderBy.Length)
        {
            orderBy = orderBy.Insert(0, "ORDER BY ");
        }

        return $"SELECT {select} FROM {queryPart} {orderBy}";
    }
}
