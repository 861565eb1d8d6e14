/*
 * Backs a data-export dialog. Selection, date-range and output settings live in a DataExport
 * model, and each property here reads or writes that model, raising PropertyChanged only when a
 * value changes. The chosen columns sit in Columns, and the other columns of the current selection
 * type wait in availableColumns. Columns_CollectionChanged keeps the two lists apart and copies
 * the chosen columns into the model after every change. Changing SelectionType, through the
 * property or by importing a saved configuration, empties both lists and loads that type's default
 * columns. Commands validate and run the export behind a progress window, add or remove columns,
 * and load or save named configurations through SdcManager.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using NodaTime;
using Belroto.Audit.Usage.Core;
using Belroto.Audit.Usage.Util;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Belroto.Audit.Usage.Reports
{
	public class DataExportViewModel : ValidatingViewModelBase
	{
		private readonly Core.Data data;

		/// <summary>
		/// Every property below reads and writes this model. Save snapshots it with CreateSdc, and
		/// ImportSdc overwrites it.
		/// </summary>
		private readonly DataExport dataExport;
		private readonly CsvConfigurationViewModel csvConfigurationVM;

		/// <summary>
		/// Only Csv is offered, which is the only case ConfigurationVM handles.
		/// </summary>
		private readonly List<KeyValuePair<OutputType, string>> outputTypes =
		[
			new(OutputType.Csv, "CSV"),
		];

		private readonly List<KeyValuePair<ColumnSort, string>> columnSorts =
		[
			new(ColumnSort.None, "None"),
			new(ColumnSort.Ascending, "Ascending"),
			new(ColumnSort.Descending, "Descending"),
		];

		private readonly List<KeyValuePair<LastDateUnit, string>> lastDateUnits =
		[
			new(LastDateUnit.Year, "Year(s)"),
			new(LastDateUnit.Month, "Month(s)"),
			new(LastDateUnit.Day, "Day(s)"),
		];

		/// <summary>
		/// Chosen columns, in export order, and the remaining columns of the current selection
		/// type. Columns_CollectionChanged keeps any column in at most one of the two lists.
		/// </summary>
		private readonly ObservableItemCollection<ColumnViewModel> columns = [];
		private readonly List<ColumnViewModel> availableColumns = [];

		/// <summary>
		/// Each column carries one of these labels. SortAvailableColumns orders by it first, and
		/// IsDetailColumn selects detail-mode columns by it.
		/// </summary>
		private const string CATALOG_DATABASE = "Catalog - Database";
		private const string USAGE_DATABASE   = "Usage - Database";
		private const string CATALOG_USER     = "Catalog - User";
		private const string USAGE_USER       = "Usage - User";
		private const string USAGE_DETAIL     = "Usage - Detail";

		/// <summary>
		/// Load*Columns and ImportSdcColumn hand out these same ColumnViewModel instances, so a
		/// ColumnSort set on one stays with it across selection-type changes. Usage columns pass an
		/// SQL aggregate such as SUM(Count) as the last argument, and catalog columns pass null.
		/// Columns marked CanRemove = false are refused by Remove.
		/// </summary>
		private readonly List<ColumnViewModel> allColumns =
		[
			new(new DatabaseColumn("Server",                          CATALOG_DATABASE, ColumnType.Name, null,                 null)                                    { CanRemove = false }),
			new(new DatabaseColumn("Pathname",                        CATALOG_DATABASE, ColumnType.Text, null,                 null)                                    { CanRemove = false }),
			new(new DatabaseColumn("Title",                           CATALOG_DATABASE, ColumnType.Text, null,                 null)),
			new(new DatabaseColumn("Replica ID",                      CATALOG_DATABASE, ColumnType.Text, "ReplicaID",          null)),
			new(new DatabaseColumn("Is in Catalog",                   CATALOG_DATABASE, ColumnType.Number, "InCatalog",        null)),
			new(new DatabaseColumn("Last Cataloged Date",             CATALOG_DATABASE, ColumnType.DateTime, "LastCataloged",  null)),
			new(new DatabaseColumn("Deleted Date",                    CATALOG_DATABASE, ColumnType.DateTime, "DeletedAsOf",    null)),
			new(new DatabaseColumn("Admin Server",                    CATALOG_DATABASE, ColumnType.Name, "DbAdminServer",      null)),
			new(new DatabaseColumn("Replication Priority",            CATALOG_DATABASE, ColumnType.Number, "RepPriority",      null)),
			new(new DatabaseColumn("Replication Send Deletions",      CATALOG_DATABASE, ColumnType.Text, "RepSendDel",         null)),
			new(new DatabaseColumn("Replication Send Title/Catalog",  CATALOG_DATABASE, ColumnType.Number, "RepSendTitleAndCatalog", null)),
			new(new DatabaseColumn("Template Name",                   CATALOG_DATABASE, ColumnType.Text, "DbTemplateName",     null)),
			new(new DatabaseColumn("Inherits From",                   CATALOG_DATABASE, ColumnType.Text, "DbInheritTemplateName", null)),
			new(new DatabaseColumn("Size",                            CATALOG_DATABASE, ColumnType.Number, "DbSize",           null)),
			new(new DatabaseColumn("Created",                         CATALOG_DATABASE, ColumnType.DateTime, "DbCreationDate", null)),
			new(new DatabaseColumn("Design Last Modified",            CATALOG_DATABASE, ColumnType.DateTime, "DbDesignModified", null)),
			new(new DatabaseColumn("Show In Catalog",                 CATALOG_DATABASE, ColumnType.Number, "DbListInCatalog",  null)),
			new(new DatabaseColumn("Categories",                      CATALOG_DATABASE, ColumnType.Text, "Categories",         null)),
			new(new DatabaseColumn("Last Modified",                   CATALOG_DATABASE, ColumnType.DateTime, "DbModifiedDate", null)),
			new(new DatabaseColumn("Show In Domain Index",            CATALOG_DATABASE, ColumnType.Number, "DbMultiIndexing",  null)),
			new(new DatabaseColumn("Design Elements",                 CATALOG_DATABASE, ColumnType.Number, "DbNumDesignDocuments", null)),
			new(new DatabaseColumn("Document Count",                  CATALOG_DATABASE, ColumnType.Number, "DbNumDocuments",   null)),
			new(new DatabaseColumn("Show In Open Dialog",             CATALOG_DATABASE, ColumnType.Number, "DbShowInDialog",   null)),
			new(new DatabaseColumn("Type",                            CATALOG_DATABASE, ColumnType.Number, "DbType",           null)),
			new(new DatabaseColumn("File Path",                       CATALOG_DATABASE, ColumnType.Text, "DbStoragePath",      null)),
			new(new DatabaseColumn("Replication Disabled",            CATALOG_DATABASE, ColumnType.Number, "RepDisabled",      null)),
			new(new DatabaseColumn("Notes Count",                     USAGE_DATABASE, ColumnType.Number, "Count",              "SUM(Count)")),
			new(new DatabaseColumn("Web Count",                       USAGE_DATABASE, ColumnType.Number, "WebCount",           "SUM(WebCount)")),
			new(new DatabaseColumn("Total Count",                     USAGE_DATABASE, ColumnType.Number, "TotalCount",         "SUM(Count + WebCount)")),
			new(new DatabaseColumn("Last Accessed",                   USAGE_DATABASE, ColumnType.DateTime, "LastAccessed",     "MAX(Date)")),
			new(new DatabaseColumn("Unique Days",                     USAGE_DATABASE, ColumnType.Number, "UniqueDays",         "COUNT(DISTINCT Date)")),
			new(new DatabaseColumn("Unique Users",                    USAGE_DATABASE, ColumnType.Number, "UniqueUsers",        "COUNT(DISTINCT UserId)")),

			new(new UserColumn("Name",                                CATALOG_USER,   ColumnType.Name, null,                   null)                                    { CanRemove = false }),
			new(new UserColumn("Notes Count",                         USAGE_USER, ColumnType.Number, "Count",                  "SUM(Count)")),
			new(new UserColumn("Web Count",                           USAGE_USER, ColumnType.Number, "WebCount",               "SUM(WebCount)")),
			new(new UserColumn("Total Count",                         USAGE_USER, ColumnType.Number, "TotalCount",             "SUM(Count + WebCount)")),
			new(new UserColumn("Last Accessed",                       USAGE_USER, ColumnType.DateTime, "LastAccessed",         "MAX(Date)")),
			new(new UserColumn("Unique Days",                         USAGE_USER, ColumnType.Number, "UniqueDays",             "COUNT(DISTINCT Date)")),
			new(new UserColumn("Unique Databases",                    USAGE_USER, ColumnType.Number, "UniqueDbs",              "COUNT(DISTINCT DatabaseId)")),

			new(new DetailColumn("Notes Count",                       USAGE_DETAIL, ColumnType.Number, "Count",                "SUM(Count)")),
			new(new DetailColumn("Web Count",                         USAGE_DETAIL, ColumnType.Number, "WebCount",             "SUM(WebCount)")),
			new(new DetailColumn("Total Count",                       USAGE_DETAIL, ColumnType.Number, "TotalCount",           "SUM(Count + WebCount)")),
			new(new DetailColumn("Last Accessed",                     USAGE_DETAIL, ColumnType.DateTime, "LastAccessed",       "MAX(Date)")),
			new(new DetailColumn("Unique Days",                       USAGE_DETAIL, ColumnType.Number, "UniqueDays",           "COUNT(DISTINCT Date)")),
		];

		/// <summary>
		/// The commands must exist before the final Property_Changed call, because
		/// Columns_CollectionChanged calls AddCommand.InvalidateCanExecute. Both hooks are attached
		/// first so the default columns pass through Columns_CollectionChanged.
		/// </summary>
		public DataExportViewModel(Core.Data data)
		{
			dataExport = new DataExport();

			OkCommand = new DelegateCommand(_ => OnOk());
			AddCommand = new DelegateCommand(_ => AddColumns(), _ => CanAddColumns());
			LoadCommand = new DelegateCommand(_ => Load());
			SaveCommand = new DelegateCommand(_ => Save());
			RemoveCommand = new DelegateCommand(_ => Remove());

			this.data = data;

			csvConfigurationVM = new CsvConfigurationViewModel(dataExport.CsvConfiguration);

			SelectedColumns = [];

			// Hook up events.

			PropertyChanged += Property_Changed;
			columns.CollectionChanged += (sender, e) => Columns_CollectionChanged(e);

			// Raising the handler by hand loads the default columns for the selection type the new
			// DataExport starts with.
			Property_Changed(null, new PropertyChangedEventArgs("SelectionType"));
		}

		/// <summary>
		/// EnsureValidated runs on each view model before its HasErrors is read. The settings view
		/// model counts only when includeConfiguration is set, and ConfigurationVM throws
		/// NotSupportedException for any output type other than Csv.
		/// </summary>
		public bool Validate(bool includeConfiguration)
		{
			EnsureValidated();

			if (includeConfiguration)
			{
				ConfigurationVM.EnsureValidated();
			}

			if (HasErrors ||
				(includeConfiguration && ConfigurationVM.HasErrors))
			{
				return false;
			}

			return true;
		}

		public event EventHandler CloseRequested;

		public DelegateCommand OkCommand { get; }
		public DelegateCommand AddCommand { get; }
		public DelegateCommand LoadCommand { get; }
		public DelegateCommand SaveCommand { get; }
		public DelegateCommand RemoveCommand { get; }

		/// <summary>
		/// A type without a case throws instead of returning null, so validation never skips the
		/// settings check.
		/// </summary>
		private ValidatingViewModelBase ConfigurationVM
		{
			get
			{
				ValidatingViewModelBase configurationVM;

				switch (OutputType)
				{
					case OutputType.Csv:
						configurationVM = csvConfigurationVM;
						break;

					default:
						throw new NotSupportedException($"Output type '{OutputType}' is not supported.");
				}

				return configurationVM;
			}
		}

		public CsvConfigurationViewModel CsvConfigurationVM => csvConfigurationVM;

		public List<KeyValuePair<OutputType, string>> OutputTypes => outputTypes;

		/// <summary>
		/// Like the other model-backed properties, the setter writes and notifies only when the
		/// value differs, so assigning the current value does nothing.
		/// </summary>
		public OutputType OutputType
		{
			get => dataExport.OutputType;

			set
			{
				if (dataExport.OutputType != value)
				{
					dataExport.OutputType = value;
					OnPropertyChanged("OutputType");
				}
			}
		}

		/// <summary>
		/// Set by Load and Save; Save offers it as the default answer in its name prompt.
		/// </summary>
		public string SdcName { get; private set; }

		/// <summary>
		/// A real change notifies Property_Changed, which discards the chosen columns and loads the
		/// new type's defaults.
		/// </summary>
		public SelectionType SelectionType
		{
			get => dataExport.SelectionType;

			set
			{
				if (dataExport.SelectionType != value)
				{
					dataExport.SelectionType = value;
					OnPropertyChanged("SelectionType");
				}
			}
		}

		public DateRangeType DateRangeType
		{
			get => dataExport.DateRangeType;

			set
			{
				if (dataExport.DateRangeType != value)
				{
					dataExport.DateRangeType = value;
					OnPropertyChanged("DateRangeType");
				}
			}
		}

		public List<KeyValuePair<LastDateUnit, string>> LastDateUnits => lastDateUnits;

		public LastDateUnit LastDateUnit
		{
			get => dataExport.LastDateUnit;

			set
			{
				if (dataExport.LastDateUnit != value)
				{
					dataExport.LastDateUnit = value;
					OnPropertyChanged("LastDateUnit");
				}
			}
		}

		public int LastDateValue
		{
			get => dataExport.LastDateValue;

			set
			{
				if (dataExport.LastDateValue != value)
				{
					dataExport.LastDateValue = value;
					OnPropertyChanged("LastDateValue");
				}
			}
		}

		public LocalDate? CustomDateStart
		{
			get => dataExport.CustomDateStart;

			set
			{
				if (dataExport.CustomDateStart != value)
				{
					dataExport.CustomDateStart = value;
					OnPropertyChanged("CustomDateStart");
				}
			}
		}

		public LocalDate? CustomDateEnd
		{
			get => dataExport.CustomDateEnd;

			set
			{
				if (dataExport.CustomDateEnd != value)
				{
					dataExport.CustomDateEnd = value;
					OnPropertyChanged("CustomDateEnd");
				}
			}
		}

		public ObservableItemCollection<ColumnViewModel> Columns => columns;

		public ObservableItemCollection<ColumnViewModel> SelectedColumns { get; }

		public object ModalOwner { get; set; }

		public List<KeyValuePair<ColumnSort, string>> ColumnSorts => columnSorts;

		public IDataProvider CreateDataProvider()
		{
			return dataExport.CreateDataProvider(data);
		}

		/// <summary>
		/// Failed validation returns before any window appears. Exceptions from the export, the
		/// confirmation or opening the file are caught and shown as an alert, and CloseRequested is
		/// then not raised.
		/// </summary>
		private async void OnOk()
		{
			var wf = new WindowFactory();

			if (!Validate(true))
			{
				return;
			}

			try
			{
				await wf.ShowProgress<object>(ModalOwner,
					async (progress, cancellationToken) =>
					{
						// It's safe to return from this function as it's running on a different thread.
						// See https://stackoverflow.com/questions/15746527/task-delay-as-an-infinite-loop?noredirect=1&lq=1

						await Task.Run(async () => await dataExport.ExportDataAsync(data, progress, cancellationToken), cancellationToken);

						// ShowProgress<object> expects a result, and the export produces none.
						return null;
					},
					"Export Data");

				// The CSV path is used directly because only Csv gets past Validate(true).
				if (wf.Confirm(ModalOwner, "Data export completed successfully. Open file?"))
				{
					FileUtils.LaunchFile(csvConfigurationVM.Path);
				}

				// Closing is requested after any successful export, whether or not the file was
				// opened.
				OnCloseRequested();
			}
			catch (Exception e)
			{
				wf.Alert(ModalOwner, "Error exporting data: " + e.Message);
			}
		}

		private void OnCloseRequested()
		{
			CloseRequested?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Cancelling the dialog changes nothing. Picked columns are appended one at a time, and
		/// each Add notification takes the column out of availableColumns.
		/// </summary>
		private void AddColumns()
		{
			var viewModel = new AddColumnsViewModel(availableColumns);

			if (new WindowFactory().ShowAddColumnsDialog(ModalOwner, viewModel))
			{
				foreach (var columnViewModel in viewModel.SelectedColumns)
				{
					columns.Add(columnViewModel);
				}
			}
		}

		/// <summary>
		/// AddCommand stays disabled once every column of the current type is in Columns.
		/// </summary>
		private bool CanAddColumns()
		{
			return availableColumns.Count != 0;
		}

		/// <summary>
		/// Runs on every change to Columns.
		/// </summary>
		private void Columns_CollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			// Added columns leave the available list; removing items keeps its order, so no resort
			// is needed.
			if (e.Action == NotifyCollectionChangedAction.Add &&
				e.NewItems != null)
			{
				foreach (ColumnViewModel columnVM in e.NewItems)
				{
					availableColumns.Remove(columnVM);
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove &&
				e.OldItems != null)
			{
				foreach (ColumnViewModel columnVM in e.OldItems)
				{
					// Columns without an AvailableKey are not returned, so once removed they
					// cannot be added back through AddCommand.
					if (columnVM.Column.AvailableKey != null)
					{
						availableColumns.Add(columnVM);
					}
				}

				// Returned columns are appended at the end, so the list is re-sorted into
				// category/title order.
				SortAvailableColumns();
			}
			else if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				// A Reset carries no item lists, so the current contents of Columns are taken out
				// of availableColumns instead. After Clear this finds nothing.
				foreach (ColumnViewModel columnVM in Columns)
				{
					availableColumns.Remove(columnVM);
				}
			}

			// Runs for every action, so the Add button's state tracks the available count.
			AddCommand.InvalidateCanExecute();

			// The model gets a fresh list in Columns order each time; with Columns empty it gets
			// an empty list.
			dataExport.Columns = Columns.Select(x => x.Column).ToList();
		}

		/// <summary>
		/// Reacts only to SelectionType. Columns is cleared first, so its Reset notification takes
		/// nothing from availableColumns. The second Clear then drops the old type's columns before
		/// refilling both lists. An unmatched SelectionType leaves both lists empty.
		/// </summary>
		private void Property_Changed(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SelectionType")
			{
				Columns.Clear();
				availableColumns.Clear();

				switch(SelectionType)
				{
					case SelectionType.Database:
						LoadDatabaseColumns();
						break;

					case SelectionType.User:
						LoadUserColumns();
						break;

					case SelectionType.Detail:
						LoadDetailColumns();
						break;
				}

				// The defaults are already in Columns, so only the remaining columns are sorted:
				// catalog categories first, then usage, each by title.
				SortAvailableColumns();
			}
		}

		/// <summary>
		/// Takes every DatabaseColumn, then moves the defaults into Columns in order: Server and
		/// Pathname sorted ascending, then the three count columns. Find searches only database
		/// columns, so "Notes Count" resolves to the Usage - Database one.
		/// </summary>
		private void LoadDatabaseColumns()
		{
			availableColumns.AddRange(allColumns.Where(c => IsDatabaseColumn(c.Column)));

			ColumnViewModel vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Server");
			vm.ColumnSort = ColumnSort.Ascending;
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Pathname");
			vm.ColumnSort = ColumnSort.Ascending;
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Notes Count");
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Web Count");
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Total Count");
			Columns.Add(vm);
		}

		/// <summary>
		/// Same pattern for user columns: Name sorted ascending, then the three user count columns.
		/// </summary>
		private void LoadUserColumns()
		{
			availableColumns.AddRange(allColumns.Where(c => IsUserColumn(c.Column)));

			ColumnViewModel vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Name");
			vm.ColumnSort = ColumnSort.Ascending;
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Notes Count");
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Web Count");
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Total Count");
			Columns.Add(vm);
		}

		/// <summary>
		/// The detail set mixes database catalog columns, the user Name column and the Usage -
		/// Detail columns. Server, Pathname and Name come first, each sorted ascending. The count
		/// titles match only the detail columns, because the other count columns are filtered out
		/// by category.
		/// </summary>
		private void LoadDetailColumns()
		{
			availableColumns.AddRange(allColumns.Where(c => IsDetailColumn(c.Column)));

			ColumnViewModel vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Server");
			vm.ColumnSort = ColumnSort.Ascending;
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Pathname");
			vm.ColumnSort = ColumnSort.Ascending;
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Name");
			vm.ColumnSort = ColumnSort.Ascending;
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Notes Count");
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Web Count");
			Columns.Add(vm);

			vm = availableColumns.Find((ColumnViewModel c) => c.Title == "Total Count");
			Columns.Add(vm);
		}

		private void SortAvailableColumns()
		{
			// When each CompareTo gives -1, 0 or 1, the doubled category result dominates.
			// Categories giving -1 and titles giving +1 yield -2 + 1 = -1, so the title decides
			// only within one category (0 + title result).
			availableColumns.Sort((ColumnViewModel x, ColumnViewModel y) => 2 * x.Category.CompareTo(y.Category) + x.Title.CompareTo(y.Title));
		}

		private static bool IsDatabaseColumn(IColumn column)
		{
			return column is DatabaseColumn;
		}

		private static bool IsUserColumn(IColumn column)
		{
			return column is UserColumn;
		}

		/// <summary>
		/// This test goes by category, not class. Catalog DatabaseColumn and UserColumn instances
		/// count as detail columns, while the Usage - Database and Usage - User ones do not.
		/// </summary>
		private static bool IsDetailColumn(IColumn column)
		{
			return column.Category == CATALOG_DATABASE || column.Category == CATALOG_USER || column.Category == USAGE_DETAIL;
		}

		/// <summary>
		/// An empty store or a cancelled picker leaves everything unchanged.
		/// </summary>
		private void Load()
		{
			var manager = new SdcManager();
			if (!manager.Configurations.Any())
			{
				new WindowFactory().Alert(ModalOwner, "No saved configurations available.");
				return;
			}

			var sdc = new WindowFactory().ShowSdcPicker(ModalOwner, manager);
			if (sdc == null)
			{
				return;
			}

			// A successful import has already replaced the state inside ImportSdc; here only
			// SdcName is recorded.
			SdcImportResult result = ImportSdc(sdc, true);
			if (result.Success)
			{
				SdcName = sdc.Name;

				if (result.Messages.Count != 0)
				{
					new WindowFactory().Alert(ModalOwner, "Imported with warnings:\n" + string.Join("\n", result.Messages));
				}
			}
			else
			{
				// On failure ImportSdc returned before touching any state.
				new WindowFactory().Alert(ModalOwner, "Unable to import: " + result.Messages.First());
			}
		}

		/// <summary>
		/// The prompt loop runs only while the snapshot has no name. It ends when a usable name is
		/// set or the prompt is cancelled.
		/// </summary>
		private void Save()
		{
			var manager = new SdcManager();
			SavedDataConfiguration sdc = dataExport.CreateSdc();
			while (string.IsNullOrEmpty(sdc.Name))
			{
				// An empty or null answer ends Save without writing anything.
				string sdcName = new WindowFactory().Prompt(ModalOwner, "Enter a name for the configuration:", SdcName);
				if (string.IsNullOrEmpty(sdcName))
				{
					return;
				}

				// Trimming can empty the name: an answer of three spaces becomes "". sdc.Name then
				// stays empty either way, and the loop prompts again.
				sdcName = sdcName.Trim();
				// Names are compared case-insensitively in the current culture, so "Monthly" and
				// "monthly" clash. Declining the replacement leaves the name empty and re-prompts.
				if (manager.Configurations.Any(x => x.Name.Equals(sdcName, StringComparison.CurrentCultureIgnoreCase)))
				{
					if (new WindowFactory().Confirm(ModalOwner, $"Configuration '{sdcName}' already exists. Replace?"))
					{
						sdc.Name = sdcName;
					}
				}
				else
				{
					sdc.Name = sdcName;
				}
			}

			try
			{
				// SdcName is set before manager.Add, so it keeps the new name even if adding or
				// saving throws.
				SdcName = sdc.Name;
				manager.Add(sdc);
				manager.Save();
				new WindowFactory().Alert(ModalOwner, $"Configuration '{sdc.Name}' saved.");
			}
			catch (Exception e)
			{
				new WindowFactory().Alert(ModalOwner, $"Error '{e.Message}' saving configuration '{sdc.Name}'");
			}
		}

		private void Remove()
		{
			// ToList fixes the removable set before Columns changes. Comparing sizes detects a
			// required column in the selection: three selected with one required gives 2 != 3, so
			// the warning shows after the other two are removed.
			var columnsToRemove = SelectedColumns.Where(c => c.Column.CanRemove).ToList();
			bool removeProhibited = SelectedColumns.Count != columnsToRemove.Count;

			foreach (ColumnViewModel column in columnsToRemove)
			{
				// Each removal raises its own notification, which returns keyed columns to
				// availableColumns and re-sorts it.
				Columns.Remove(column);
			}

			if (removeProhibited)
			{
				new WindowFactory().Alert(ModalOwner, "Some selected columns are required and cannot be removed.");
			}
		}

		/// <summary>
		/// Every enum text and every column is checked before anything is written. Any failure
		/// therefore returns an error with state untouched, and commit false only validates.
		/// Enum.TryParse here is case-sensitive and also accepts numeric strings.
		/// </summary>
		public SdcImportResult ImportSdc(SavedDataConfiguration sdc, bool commit)
		{
			if (!Enum.TryParse(sdc.Selection.Type, out SelectionType selectionType))
			{
				return SdcImportResult.FromError($"Unknown selection type: '{sdc.Selection.Type}'");
			}

			if (!Enum.TryParse(sdc.Selection.DateRangeType, out DateRangeType dateRangeType))
			{
				return SdcImportResult.FromError($"Unknown date range type: '{sdc.Selection.DateRangeType}'");
			}

			if (!Enum.TryParse(sdc.Selection.LastDateUnit, out LastDateUnit lastDateUnit))
			{
				return SdcImportResult.FromError($"Unknown last date unit: '{sdc.Selection.LastDateUnit}'");
			}

			var columnViewModels = new List<ColumnViewModel>();
			var sorts = new List<ColumnSort>();
			var warnings = new List<string>();

			// sorts holds each column's parsed sort at the same index, keeping the two lists
			// aligned.
			foreach (SdcColumn sdcColumn in sdc.Columns)
			{
				ColumnViewModel columnVM = ImportSdcColumn(sdcColumn, selectionType, warnings);
				if (columnVM == null)
				{
					return SdcImportResult.FromError(warnings.First());
				}

				// The column lookup is checked before its sort text, so a column with both
				// problems reports the lookup.
				if (!Enum.TryParse(sdcColumn.ColumnSort, out ColumnSort columnSort))
				{
					return SdcImportResult.FromError($"Unknown column sort: '{sdcColumn.ColumnSort}'");
				}

				columnViewModels.Add(columnVM);
				sorts.Add(columnSort);
			}

			if (!commit)
			{
				return SdcImportResult.FromSuccess(warnings);
			}

			// The model is written directly, bypassing the setters, so no notification fires until
			// all six values are in place.
			dataExport.SelectionType = selectionType;
			dataExport.DateRangeType = dateRangeType;
			dataExport.LastDateValue = sdc.Selection.LastDateValue;
			dataExport.LastDateUnit = lastDateUnit;
			dataExport.CustomDateStart = sdc.Selection.CustomDateStart;
			dataExport.CustomDateEnd = sdc.Selection.CustomDateEnd;
			// Raised even when the type is unchanged, so Property_Changed always resets Columns to
			// the type's defaults. This must precede the column replacement below, or it would
			// wipe the imported columns.
			OnPropertyChanged("SelectionType");
			OnPropertyChanged("DateRangeType");
			OnPropertyChanged("LastDateValue");
			OnPropertyChanged("LastDateUnit");
			OnPropertyChanged("CustomDateStart");
			OnPropertyChanged("CustomDateEnd");

			// Removing one at a time, instead of Clear, makes each Remove notification return
			// keyed columns to availableColumns; a Reset would return none. ToList avoids
			// enumerating Columns while it changes.
			foreach (ColumnViewModel columnVM in Columns.ToList())
			{
				Columns.Remove(columnVM);
			}
			// Sorts are applied to the shared allColumns instances before they are added.
			for (int i = 0; i < columnViewModels.Count; i++)
			{
				columnViewModels[i].ColumnSort = sorts[i];
			}
			// Whether AddRange reports Add or Reset, Columns_CollectionChanged takes the imported
			// columns out of availableColumns and refreshes the model's list.
			Columns.AddRange(columnViewModels);

			return SdcImportResult.FromSuccess(warnings);
		}

		/// <summary>
		/// Returns null when no column matches the key or the match belongs to another selection
		/// type. A warning is added exactly when null is returned, and ImportSdc turns that warning
		/// into its error, so a successful import ends with no warnings.
		/// </summary>
		private ColumnViewModel ImportSdcColumn(SdcColumn sdcColumn, SelectionType selectionType, List<string> warnings)
		{
			// The first key match in allColumns wins, and the type check below runs on that one
			// only.
			ColumnViewModel columnVM = allColumns.Where(c => c.Column.AvailableKey == sdcColumn.AvailableKey).FirstOrDefault();
			if (columnVM != null)
			{
				switch(selectionType)
				{
					case SelectionType.Database:
						if (!IsDatabaseColumn(columnVM.Column))
						{
							columnVM = null;
						}
						break;

					case SelectionType.User:
						if (!IsUserColumn(columnVM.Column))
						{
							columnVM = null;
						}
						break;

					case SelectionType.Detail:
						if (!IsDetailColumn(columnVM.Column))
						{
							columnVM = null;
						}
						break;
				}

				if (columnVM == null)
				{
					warnings.Add($"Column '{sdcColumn.AvailableKey}' is not valid for selection type '{selectionType}'");
				}
			}
			else
			{
				warnings.Add($"Column '{sdcColumn.AvailableKey}' is not a valid column type");
			}

			return columnVM;
		}
	}
}
