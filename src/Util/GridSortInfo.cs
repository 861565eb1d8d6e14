using System.ComponentModel;

namespace Belroto.Audit.Usage.Util;

/// <summary>
/// One column's sort in a grid, kept by the view-model (see <see cref="GridViewSortSyncBehavior"/>).
/// </summary>
public class GridSortInfo
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string ColumnUniqueName { get; set; } = "";

    public ListSortDirection SortDirection { get; set; }
}
