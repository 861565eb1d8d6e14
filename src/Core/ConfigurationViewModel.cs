/*
 * Backs the configuration wizard. The setters for the Notes paths, the ID file and the password
 * write straight into Configuration, so edits take effect in memory at once; Cancel calls
 * Configuration.Reload to drop them, and nothing here calls Save. The Servers list is a copy of
 * Configuration.Servers that LoadServers rebuilds after each add or remove. AvailableServers holds
 * the "<Scan>" placeholder until LoadAvailableServers replaces it with the servers Notes lists.
 * When NotesExeDir is empty, the constructor fills path defaults from the registry and notes.ini,
 * and the scheduling commands register a task under a fixed name.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using Belroto.Audit.Usage.Services;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Core;

internal partial class ConfigurationViewModel : ViewModelBase
{
    /// <summary>
    /// Used both to create the scheduled task and to check IsScheduled, so both refer to the same
    /// task.
    /// </summary>
    private static readonly string SCHEDULED_NAME = "Run Usage Scan";

    private string selectedServer;
    private int selectedPageIndex = 0;
    private readonly IWindowFactory windowFactory;
    private readonly object modalOwner;
    private readonly Scheduler scheduler;

    private string serverToAdd = "";

    /// <summary>
    /// Passed unchanged to Scheduler.Schedule; defaults to three hours.
    /// </summary>
    public TimeSpan ScheduleTime { get; set; } = TimeSpan.FromHours(3);

    public ConfigurationViewModel(IWindowFactory windowFactory, object modalOwner)
    {
        this.windowFactory = windowFactory;
        this.modalOwner = modalOwner;
        this.Servers = new ObservableCollection<string>();

        // Servers must exist before LoadServers fills it, which is why it is assigned just above.
        this.LoadServers();

        // The placeholder gives the combobox something to select, and picking it makes the wizard
        // call LoadAvailableServers.
        this.AvailableServers = new(["<Scan>"]);
        // The can-execute predicates are re-evaluated only when the ServerToAdd and SelectedServer
        // setters call InvalidateCanExecute.
        this.AddServerCommand = new DelegateCommand((param) => AddServer(), (param) => CanAddServer());
        this.RemoveServerCommand = new DelegateCommand((param) => RemoveServer(), (param) => CanRemoveServer());
        this.SelectionChangingCommand = new DelegateCommand(SelectionChanging);
        this.CompletingCommand = new DelegateCommand(Complete);

        this.scheduler = new Scheduler("Belroto", "Usage");
        this.OpenTaskSchedulerCommand = new DelegateCommand((param) => OpenTaskScheduler());
        this.ScheduleCommand = new DelegateCommand((param) => Schedule());

        // Defaults are filled only when NotesExeDir is empty. SetDefaultValues still checks each
        // value itself, so it leaves any setting that is already present unchanged.
        if (string.IsNullOrEmpty(NotesExeDir) == true)
        {
            SetDefaultValues();
        }
    }

    public int SelectedPageIndex
    {
        get { return this.selectedPageIndex; }
        set
        {
            if (value != this.selectedPageIndex)
            {
                this.selectedPageIndex = value;
                OnPropertyChanged(nameof(SelectedPageIndex));
            }
        }
    }

    public string NotesExeDir
    {
        get => Configuration.NotesExeDir;
        set
        {
            if (value != Configuration.NotesExeDir)
            {
                Configuration.NotesExeDir = value;
                OnPropertyChanged(nameof(NotesExeDir));
            }
        }
    }

    /// <summary>
    /// full path to notes.ini file.
    /// </summary>
    public string NotesIniPath
    {
        get => Configuration.NotesIniPath;
        set
        {
            if (value != Configuration.NotesIniPath)
            {
                Configuration.NotesIniPath = value;
                OnPropertyChanged(nameof(NotesIniPath));
            }
        }
    }

    public string IdFilePassword
    {
        get => Configuration.IdFilePassword;
        set
        {
            // No equality check here, so every assignment, such as each keystroke in the wizard's
            // password box, re-encrypts the value and raises the change.
            Configuration.IdFilePassword = value;
            OnPropertyChanged(nameof(IdFilePassword));
        }
    }

    public string PasswordWatermark
    {
        get
        {
            // Reading IdFilePassword decrypts the stored value on every call.
            if (string.IsNullOrEmpty(this.IdFilePassword) == false)
            {
                return "Update password";
            }
            else
            {
                return "No password stored";
            }
        }
    }

    public string IdFilePath
    {
        get => Configuration.IdFilePath;
        set
        {
            Configuration.IdFilePath = value;
            OnPropertyChanged(nameof(IdFilePath));
        }
    }

    public ObservableCollection<string> Servers
    {
        get; private set;
    }

    public string ServerToAdd
    {
        get { return this.serverToAdd; }
        set
        {
            if (value != this.serverToAdd)
            {
                this.serverToAdd = value;
                AddServerCommand.InvalidateCanExecute();
                OnPropertyChanged(nameof(ServerToAdd));
            }
        }
    }

    public string SelectedServer
    {
        get { return this.selectedServer; }
        set
        {
            if (value != this.selectedServer)
            {
                this.selectedServer = value;
                this.RemoveServerCommand.InvalidateCanExecute();
                OnPropertyChanged(nameof(SelectedServer));
            }
        }
    }

    public ObservableCollection<string> AvailableServers { get; set; }

    public bool IsScheduled => this.scheduler.IsScheduled(SCHEDULED_NAME);

    public DelegateCommand OpenTaskSchedulerCommand { get; private set; }

    public DelegateCommand ScheduleCommand { get; private set; }

    private static void OpenTaskScheduler()
    {
        // UseShellExecute lets the shell open the .msc snap-in, which is not an executable.
        Process.Start(new ProcessStartInfo("taskschd.msc") { UseShellExecute = true });
    }

    private void Schedule()
    {
        try
        {
            this.scheduler.Schedule(SCHEDULED_NAME, this.ScheduleTime);
            // IsScheduled queries the scheduler on each read, so raising the change makes the view
            // query it again after scheduling.
            OnPropertyChanged(nameof(IsScheduled));
        }
        catch (Exception ex)
        {
            // On failure the error is shown as an alert and IsScheduled is not re-raised.
            this.windowFactory.Alert(this.modalOwner, "Unable to schedule task: " + ex.Message);
        }
    }

    public static void Cancel()
    {
        Configuration.Reload();
    }

    public DelegateCommand AddServerCommand { get; private set; }
    public DelegateCommand RemoveServerCommand { get; private set; }

    public DelegateCommand SelectionChangingCommand { get; private set; }

    public DelegateCommand CompletingCommand { get; private set; }

    private static void SelectionChanging(object param)
    {
        if (param is SelectedPageChangingEventArgs eventArgs)
        {
            // Cancel is forced to false, so every wizard page change is allowed.
            eventArgs.Cancel = false;
        }
    }

    private void SetDefaultValues()
    {
        // These are based on keys under HKEY_CURRENT_USER in the registry created by the installer, if it was used. 

        if (string.IsNullOrEmpty(Configuration.NotesExeDir))
        {
            Configuration.NotesExeDir = GetNotesRegistryValue("PROGDIR") ?? "";
        }

        if (string.IsNullOrEmpty(Configuration.NotesIniPath))
        {
            // A VDIR_INI of "D:\NotesData" gives NotesIniPath "D:\NotesData\notes.ini". Without
            // that value the ini path stays empty and the ID-file step below is skipped.
            var userData = GetNotesRegistryValue("VDIR_INI") ?? "";
            if (string.IsNullOrEmpty(userData) == false)
            {
                Configuration.NotesIniPath = Path.Combine(userData, "notes.ini");
            }
        }

        if (string.IsNullOrEmpty(Configuration.IdFilePath) && string.IsNullOrEmpty(this.NotesIniPath) == false)
        {
            // Try to figure out the name of the ID file from the notes.ini if it exists.
            try
            {
                // Any exception while reading the ini is swallowed by the catch below, which
                // leaves IdFilePath as it was.
                var iniFile = new IniFile(NotesIniPath);
                var fileName = iniFile.Read("KeyFileName", "Notes");
                if (Path.IsPathRooted(fileName) == false)
                {
                    var dataDir = GetNotesRegistryValue("DATADIR") ?? "";
                    if (string.IsNullOrEmpty(dataDir) == false)
                    {
                        fileName = Path.Combine(dataDir, fileName);
                    }
                    else
                    {
                        fileName = "";
                    }
                }

                Configuration.IdFilePath = fileName;
            }
            catch (Exception)
            {
                // Ignore this exception
            }
        }
    }

    private static string? GetNotesRegistryValue(string valueName)
    {
        // Three installer keys under HKEY_CURRENT_USER are tried in order, and the first non-empty
        // value wins. The result is null when none has the value, and callers turn that into "".
        string? value = GetRegistryValue(@"Software\HCL\Notes\Installer", valueName);
        if (string.IsNullOrEmpty(value))
        {
            value = GetRegistryValue(@"Software\IBM\Notes\Installer", valueName);
        }
        if (string.IsNullOrEmpty(value))
        {
            value = GetRegistryValue(@"Software\Lotus\Notes\Installer", valueName);
        }

        return value;
    }

    private static string? GetRegistryValue(string subKey, string valueName)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(subKey);
        // A missing key or value gives null rather than throwing.
        return key?.GetValue(valueName)?.ToString();
    }

    private void LoadServers()
    {
        // Clearing and refilling keeps the same collection instance, so the view's binding stays
        // attached.
        this.Servers.Clear();

        foreach (var server in Configuration.Servers)
        {
            this.Servers.Add(server);
        }
    }

    internal void LoadAvailableServers()
    {
        var notes = new Notes();

        try
        {
            // AvailableServers is cleared only after ListServers returns, so on failure the
            // previous entries stay.
            var servers = notes.ListServers();

            this.AvailableServers.Clear();
            foreach (var server in servers)
            {
                this.AvailableServers.Add(server);
            }

            if (this.AvailableServers.Count == 0)
            {
                // An empty result puts the placeholder back so the user can trigger another scan.
                this.AvailableServers.Add("<Scan>");
                this.ServerToAdd = "";
            }
        }
        catch (InvalidOperationException iex)
        {
            // InvalidOperationException is the only exception caught here; it clears the pending
            // entry and is shown as an alert.
            this.ServerToAdd = "";
            this.windowFactory.Alert(this.modalOwner, iex.Message);
        }
    }

    private void AddServer()
    {
        if (!string.IsNullOrWhiteSpace(this.ServerToAdd))
        {
            // Duplicates are kept out only by CanAddServer; AddServer itself does not check
            // Contains.
            Configuration.Servers.Add(this.ServerToAdd);
            this.ServerToAdd = "";
            LoadServers();
        }
    }

    private bool CanAddServer()
    {
        return !string.IsNullOrWhiteSpace(this.ServerToAdd) && !Configuration.Servers.Contains(this.ServerToAdd);
    }

    private void RemoveServer()
    {
        Configuration.Servers.Remove(this.SelectedServer);
        // Clearing the selection disables RemoveServerCommand through the SelectedServer setter.
        this.SelectedServer = "";
        LoadServers();
    }
    private bool CanRemoveServer()
    {
        return !string.IsNullOrEmpty(this.SelectedServer);
    }
}
