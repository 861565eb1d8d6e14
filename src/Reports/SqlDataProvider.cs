/*
 * Base for SQL-backed report providers: it turns the export's column list and date range into
 * select, usage, sort and filter fragments, lets a subclass assemble the final query from them,
 * then streams the rows and renders each into a list of display values. Index i of a rendered row
 * belongs to column i of Columns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Belroto.Audit.Usage.Core;

namespace Belroto.Audit.Usage.Reports;

internal abstract class SqlDataProvider : IDataProvider
{
    private readonly Data data;
    private readonly DataExport dataExport;

    protected SqlDataProvider(Data data, DataExport dataExport)
    {
        this.data = data;
        this.dataExport = dataExport;
    }

    public IEnumerable<IColumn> Columns => this.dataExport.Columns;

    /// <summary>
    /// Each row value is read by the column's SqlColumn alias and passed through its RenderValue;
    /// ct reaches the query stream through WithCancellation.
    /// </summary>
    public async IAsyncEnumerable<List<object>> GetRenderedRowsAsync(IProgress<string> progress, [EnumeratorCancellation] CancellationToken ct = default, bool renderAsText = false)
    {
        var sql = BuildSql();

        await foreach (var row in this.data.ExecuteQueryStreamAsync(sql, null).WithCancellation(ct))
        {
            var renderRow = new List<object>();

            foreach(var column in this.Columns)
            {
                renderRow.Add(column.RenderValue(row[column.SqlColumn], renderAsText));
            }

            yield return renderRow;
        }
    }

    /// <summary>
    /// Subclasses get the comma-joined select list, a usage fragment whose every item starts with
    /// ", ", an ORDER BY body without the keyword (empty when no column sorts) and a WHERE clause
    /// or an empty string.
    /// </summary>
    protected abstract string BuildSql(string select, string usageSelect, string orderBy, string where);

    private string BuildSql()
    {
        var selectBuilder = new StringBuilder();
        var usageSelectBuilder = new StringBuilder();
        var orderByBuilder = new StringBuilder();

        foreach(var column in this.Columns)
        {
            if(0 < selectBuilder.Length) selectBuilder.Append(", ");

            if(column.UsageExpression is not null)
            {
                usageSelectBuilder.Append(", ");
                usageSelectBuilder.Append(column.UsageExpression).Append(" AS ").Append(column.SqlColumn);
            }

            // Number columns get a zero default: prefix p. and column x give COALESCE(p.x, 0) AS
            // x, and the alias keeps the name that rendering looks up.
            if(column.ColumnType == ColumnType.Number)
            {
                // make null numbers 0
                selectBuilder.Append($"COALESCE({column.Prefix}{column.SqlColumn}, 0) AS {column.SqlColumn}");
            }
            else
            {
                selectBuilder.Append(column.Prefix).Append(column.SqlColumn);
            }

            if (column.ColumnSort == ColumnSort.Ascending || column.ColumnSort == ColumnSort.Descending)
            {
                if (0 < orderByBuilder.Length) orderByBuilder.Append(", ");

                orderByBuilder.Append(column.Prefix).Append(column.SqlColumn);

                // Text and name columns sort case-insensitively, so an ascending text column adds
                // p.x COLLATE UI_NOCASE ASC.
                if (column.ColumnType == ColumnType.Text || column.ColumnType == ColumnType.Name)
                {
                    orderByBuilder.Append(" COLLATE UI_NOCASE");
                }

                orderByBuilder.Append(column.ColumnSort == ColumnSort.Ascending ? " ASC" : " DESC");
            }

        }

        var where = "";
        switch (this.dataExport.DateRangeType)
        {
            case DateRangeType.Last:
                // Last counts back from today's UTC date: Month with value 3 keeps rows dated
                // strictly after the day three months ago. A unit outside these three leaves the
                // cutoff at today.
                var date = DateOnly.FromDateTime(DateTime.UtcNow);
                switch (this.dataExport.LastDateUnit)
                {
                    case LastDateUnit.Year:
                        date = date.AddYears(-this.dataExport.LastDateValue);
                        break;

                    case LastDateUnit.Month:
                        date = date.AddMonths(-this.dataExport.LastDateValue);
                        break;

                    case LastDateUnit.Day:
                        date = date.AddDays(-this.dataExport.LastDateValue);
                        break;
                }

                where = "WHERE Date > '" + date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "'";
                break;

            case DateRangeType.Custom:
                var startString = this.dataExport.CustomDateStart?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                var endString = this.dataExport.CustomDateEnd?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

                // BETWEEN includes both ends; with one bound the filter is open on the other side,
                // and with neither bound, or any other range type, no WHERE clause is produced.
                if (this.dataExport.CustomDateStart != null && this.dataExport.CustomDateEnd != null)
                    where = $"WHERE Date BETWEEN '{startString}' and '{endString}'";
                else if (this.dataExport.CustomDateStart != null)
                    where = $"WHERE Date >= '{startString}'";
                else if (this.dataExport.CustomDateEnd != null)
                    where = $"WHERE Date <= '{endString}'";
                break;
        }

        return this.BuildSql(selectBuilder.ToString(), usageSelectBuilder.ToString(), orderByBuilder.ToString(), where);
    }
}
