/*
 * Plain data classes describing a saved report configuration: its name, the selection with report
 * type and date range settings, and the chosen columns by key and sort. Lists of
 * SavedDataConfiguration are what SdcManager serializes to XML.
 */
using NodaTime;
using System;
using System.Collections.Generic;

namespace Belroto.Audit.Usage.Reports;

public class SdcSelection
{
    public required string Type { get; set; }
    public required string DateRangeType { get; set; }
    public required int LastDateValue { get; set; }
    public required string LastDateUnit { get; set; }
    /// <summary>
    /// Either custom bound may be absent.
    /// </summary>
    public LocalDate? CustomDateStart { get; set; }
    public LocalDate? CustomDateEnd { get; set; }
}

public class NamedValue
{
    public required string Name { get; set; }
    public required string Value { get; set; }
}

public class SdcColumn
{
    public required string AvailableKey { get; set; }
    public required string ColumnSort { get; set; }
}

public class SavedDataConfiguration
{
    public required string Name { get; set; }
    public required SdcSelection Selection { get; set; }
    public required List<SdcColumn> Columns { get; set; }
}
