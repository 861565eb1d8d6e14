/*
 * Holds every setting of one data export and runs it. ExportDataAsync picks a data provider from
 * SelectionType (database, user or detail rows), then an exporter from OutputType (only CSV), runs
 * it and disposes it. CreateSdc turns the same settings into a SavedDataConfiguration, storing
 * enum values as their names so they can be saved and reloaded.
 */
using NodaTime;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Belroto.Audit.Usage.Reports;
public class DataExport {
    public DataExport() {
        // A new export writes CSV for all dates at database level.
        OutputType = OutputType.Csv;
        SelectionType = SelectionType.Database;
        DateRangeType = DateRangeType.All;
    }

    public OutputType OutputType { get; set; }
    public SelectionType SelectionType { get; set; }
    public DateRangeType DateRangeType { get; set; }
    public LastDateUnit LastDateUnit { get; set; }
    /// <summary>
    /// Starts at 1 so a "last" date range covers one unit unless changed.
    /// </summary>
    public int LastDateValue { get; set; } = 1;
    public LocalDate? CustomDateStart { get; set; }
    public LocalDate? CustomDateEnd { get; set; }
    /// <summary>
    /// List order is the column order of the output and of the saved configuration.
    /// </summary>
    public List<IColumn> Columns { get; set; } = new List<IColumn>();

    public CsvConfiguration CsvConfiguration { get; } = new CsvConfiguration();

    /// <summary>
    /// The exporter is disposed when this method returns, which flushes and closes the output file.
    /// </summary>
    public async Task ExportDataAsync(Core.Data data, IProgress<string>? progress, CancellationToken ct) {
        using CsvExporter exporter = CreateDataExporter(CreateDataProvider(data));
        await exporter.ExportAsync(progress, ct);
    }

    /// <summary>
    /// Also used by the preview, so preview and export read rows the same way. An unknown selection
    /// type throws NotSupportedException.
    /// </summary>
    public IDataProvider CreateDataProvider(Core.Data data) {
        IDataProvider dataProvider;
        switch(SelectionType) {
            case SelectionType.Database:
                dataProvider = new DatabaseDataProvider(data, this);
                break;
            case SelectionType.User:
                dataProvider = new UserDataProvider(data, this);
                break;
            case SelectionType.Detail:
                dataProvider = new DetailDataProvider(data, this);
                break;
            default:
                throw new NotSupportedException($"Selection type {SelectionType} is not supported.");
        }
        return dataProvider;
    }

    /// <summary>
    /// CSV is the only output type handled; any other throws.
    /// </summary>
    private CsvExporter CreateDataExporter(IDataProvider dataProvider) {
        CsvExporter exporter;
        switch(OutputType) {
            case OutputType.Csv:
                exporter = new CsvExporter(this, dataProvider);
                break;
            default:
                throw new NotSupportedException($"Output type {OutputType} is not supported.");
        }
        return exporter;
    }

    /// <summary>
    /// Name is left empty for the caller to fill. Each column is saved as its AvailableKey plus
    /// sort name, then the column may add its own settings through ConfigureSdcColumn.
    /// </summary>
    public SavedDataConfiguration CreateSdc() {
        SavedDataConfiguration sdc = new() {
            Name = "",
            Selection = new SdcSelection {
                Type = SelectionType.ToString(),
                DateRangeType = DateRangeType.ToString(),
                LastDateUnit = LastDateUnit.ToString(),
                LastDateValue = LastDateValue,
                CustomDateStart = CustomDateStart,
                CustomDateEnd = CustomDateEnd
            },
            Columns = new List<SdcColumn>()
        };
        foreach(IColumn column in Columns) {
            SdcColumn sdcColumn = new() {
                AvailableKey = column.AvailableKey,
                ColumnSort = column.ColumnSort.ToString()
            };
            column.ConfigureSdcColumn(sdcColumn);
            sdc.Columns.Add(sdcColumn);
        }
        return sdc;
    }
}
