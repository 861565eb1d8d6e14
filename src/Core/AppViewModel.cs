/*
 * Drives the main window: each command either opens a dialog through the window factory or runs a
 * long task, and the view binds to the computed Show* flags and to IsBusy and BusyMessage.
 * Refresh, filter editing and data export all go through App.EnterGlobalLock, and a
 * TimeoutException there is shown as an alert instead of running the action. The long tasks set
 * IsBusy inside try/finally so the busy state is cleared even on failure, and they post their
 * error alerts through the synchronization context captured at construction. After the license or
 * configuration dialogs, UpdateShowProperties reloads the license and re-raises the flags.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Serilog;
using Telerik.Windows.Controls;
using Belroto.Audit.Usage.Adviser;
using Belroto.Audit.Usage.Core.Catalog;
using Belroto.Audit.Usage.Core.Usage;
using Belroto.Audit.Usage.LogConvert;
using Belroto.Audit.Usage.Services;

namespace Belroto.Audit.Usage.Core;

public class AppViewModel : ViewModelBase
{
    private readonly License license = new License();
    private readonly Data data;
    private readonly IWindowFactory windowFactory;
    /// <summary>
    /// Passed unchanged to every window-factory call as the owner of modal dialogs and alerts.
    /// </summary>
    private readonly object modalOwner;
    private readonly SynchronizationContext syncContext;
    private bool isBusy;
    private string busyMessage = string.Empty;

    internal AppViewModel(Data data, IWindowFactory windowFactory, object modalOwner)
    {
        this.data = data;
        this.windowFactory = windowFactory;
        this.modalOwner = modalOwner;
        this.ShowLicenseDialogCommand = new DelegateCommand((param) => ShowLicenseDialog());
        this.RefreshCommand = new DelegateCommand((param) => RunRefresh());
        this.ShowAboutDialogCommand = new DelegateCommand((param) => ShowAboutDialog());
        this.ConfigurationCommand = new DelegateCommand((param) => RunConfiguration());
        this.ImportAdviserCommand = new DelegateCommand(async (param) => await ImportAdviserAsync());
        this.ConvertLogCommand = new DelegateCommand(async (param) => await ConvertLogAsync());
        this.ShowFiltersCommand = new DelegateCommand((param) => ShowFilters());
        this.ExportDataCommand = new DelegateCommand((param) => ExportData());
        // Captured from the constructing thread. The catch blocks of the long tasks call Post on
        // it, so it must not be null: construct this on a thread that has a synchronization
        // context, such as the UI thread.
        this.syncContext = SynchronizationContext.Current;
    }

    /// <summary>
    /// A new CatalogViewModel is built on each read, so state held in it does not survive a re-read
    /// of the property; the same holds for Usage.
    /// </summary>
    public CatalogViewModel Catalog => new CatalogViewModel(this.data);

    public UsageViewModel Usage => new UsageViewModel(this.data);

    /// <summary>
    /// Show the main UI when valid
    /// </summary>
    public bool ShowMainUI => IsPathValid && license.IsValid;

    /// <summary>
    /// Show settings prompt when license is valid but there's no configuration data.
    /// </summary>
    public bool ShowSettingsPrompt => IsPathValid == false && license.IsValid == true;

    /// <summary>
    /// Show license dialog when license is invalid.
    /// </summary>
    public bool ShowLicensePrompt => license.IsValid == false;

    /// <summary>
    /// There's a valid path in settings
    /// </summary>
    private static bool IsPathValid
    {
        get
        {
            // Constant true, so ShowMainUI reduces to the license check and ShowSettingsPrompt
            // evaluates to false whenever it is read.
            return true;
        }
    }

    /// <summary>
    /// Local license status message.
    /// </summary>
    public string LicenseMessage => license.InvalidMessage + ".";

    /// <summary>
    /// This instance is busy performing a long operation.
    /// </summary>
    public bool IsBusy
    {
        get => this.isBusy;
        // Raises PropertyChanged only on an actual change; BusyMessage follows the same pattern.
        private set
        {
            if (value != this.isBusy)
            {
                this.isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    public string BusyMessage
    {
        get => this.busyMessage;
        private set
        {
            if (value != this.busyMessage)
            {
                this.busyMessage = value;
                OnPropertyChanged(nameof(BusyMessage));
            }
        }
    }

    public DelegateCommand ShowLicenseDialogCommand { get; }
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand ShowAboutDialogCommand { get; }
    public DelegateCommand ConfigurationCommand { get; }
    public DelegateCommand ImportAdviserCommand { get; }
    public DelegateCommand ConvertLogCommand { get; }
    public DelegateCommand ShowFiltersCommand { get; }
    public DelegateCommand ExportDataCommand { get; }

    private void ShowLicenseDialog()
    {
        this.windowFactory.ShowLicenseDialog(this.modalOwner);
        // The dialog may have changed the license, so the flags are recomputed afterwards.
        UpdateShowProperties();
    }

    private void ShowAboutDialog()
    {
        this.windowFactory.ShowAboutDialog(this.modalOwner, this.data);
    }

    private async void RunRefresh()
    {
        try
        {
            // The guard is disposed only after the awaited scan completes, so the global lock is
            // held for the whole scan. RefreshAsync catches its own exceptions, so a
            // TimeoutException reaching the catch below comes from the lock handling and is
            // reported as a concurrent scan.
            using var guard = App.EnterGlobalLock();
            // Task.Run runs RefreshAsync off the calling thread, which is why its catch block
            // hands the alert to syncContext.
            await Task.Run(RefreshAsync);
        }
        catch (TimeoutException)
        {
            this.windowFactory.Alert(this.modalOwner, "Another scan operation is currently in progress.");
        }
    }

    private void RunConfiguration()
    {
        // The flags are refreshed only when the factory reports success.
        if (this.windowFactory.RunConfiguration(this.modalOwner))
        {
            UpdateShowProperties();
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Clearing the message first keeps text from a previous run from showing before the
            // first progress report.
            this.BusyMessage = "";
            this.IsBusy = true;
            // Each progress report replaces BusyMessage, so the busy indicator shows the latest
            // status text from ScanServersAsync.
            var progress = new Progress<string>((string message) => this.BusyMessage = message);
            await new Notes().ScanServersAsync(this.data, progress)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // ex is captured in the closure. Post queues the alert and returns at once, so the
            // finally block may clear IsBusy before the alert appears.
            this.syncContext.Post((object o) =>
            {
                this.windowFactory.Alert(this.modalOwner, ex.Message);
            }, null);
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    private async Task ImportAdviserAsync()
    {
        var options = new AdviserImport();
        // A false result from the options dialog ends the import before IsBusy is touched;
        // ConvertLogAsync does the same.
        if (this.windowFactory.ShowAdviserImportDialog(this.modalOwner, options) == false)
        {
            return;
        }

        try
        {
            this.BusyMessage = "";
            this.IsBusy = true;
            var importer = new AdviserImporter(options);
            // Unlike the refresh, the import and the log conversion take no global lock.
            await importer.ImportAsync(this.data);
        }
        catch (Exception ex)
        {
            this.syncContext.Post((object o) =>
            {
                this.windowFactory.Alert(this.modalOwner, ex.Message);
            }, null);
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    private async Task ConvertLogAsync()
    {
        var options = new LogConvert.LogConvert();
        if (this.windowFactory.ShowLogConvertDialog(this.modalOwner, options) == false)
        {
            return;
        }

        try
        {
            this.BusyMessage = "";
            this.IsBusy = true;
            var converter = new LogConverter(options);
            await converter.ConvertAsync();
        }
        catch (Exception ex)
        {
            this.syncContext.Post((object o) =>
            {
                this.windowFactory.Alert(this.modalOwner, ex.Message);
            }, null);
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    public void ShowFilters()
    {
        try
        {
            using var guard = App.EnterGlobalLock();
            // The lock is held for as long as the modal filters dialog stays open.
            this.windowFactory.ShowFiltersDialog(this.modalOwner);
        }
        catch (TimeoutException)
        {
            this.windowFactory.Alert(this.modalOwner, "Cannot edit filters while a scan operation is in progress.");
        }
    }

    public void ExportData()
    {
        try
        {
            using var guard = App.EnterGlobalLock();
            this.windowFactory.ShowExportDataDialog(this.modalOwner, this.data);
        }
        catch (TimeoutException)
        {
            this.windowFactory.Alert(this.modalOwner, "Cannot export data while a scan operation is in progress.");
        }
    }

    private void UpdateShowProperties()
    {
        // Reload runs first so the four notifications below read the fresh license state.
        this.license.Reload();
        OnPropertyChanged(nameof(ShowMainUI));
        OnPropertyChanged(nameof(ShowSettingsPrompt));
        OnPropertyChanged(nameof(ShowLicensePrompt));
        OnPropertyChanged(nameof(LicenseMessage));
    }
}
