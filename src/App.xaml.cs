/*
 * App startup sets up Serilog file logging, upgrades saved user settings and creates a
 * machine-wide named mutex. It then picks a mode from the command line. With "--scan" it runs one
 * server scan without a window, holding the mutex, and shuts down. Otherwise it shows the main
 * window bound to an AppViewModel. Both modes build a Data object over a SQLite context factory
 * from GetContextOptions, with a FilterManager on top. Unhandled dispatcher exceptions are shown
 * in a message box and logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using Serilog.Filters;
using Serilog.Sinks.File;
using Belroto.Audit.Usage.Core;
using Belroto.Audit.Usage.Core.Filter;
using Belroto.Audit.Usage.Services;
using Belroto.Audit.Usage.Util;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App
{
    /// <summary>
    /// Backed by Util.App so other code reads the same factory. It stays null until
    /// InitializeLogging runs, which is why callers use the null-forgiving operator.
    /// </summary>
    public static ILoggerFactory? LoggerFactory { get => Util.App.LoggerFactory; private set => Util.App.LoggerFactory = value; }

    public FilterManager? FilterManager { get; private set; }

    /// <summary>
    /// The "Global\\" prefix makes the name visible across sessions on the machine. It is created
    /// in OnStartup and disposed in OnExit.
    /// </summary>
    private static Mutex? mutexGlobal;

    /// <summary>
    /// Needs OnStartup to have created the mutex first. The lock waits at most 2 seconds, and
    /// RunConsoleMode treats a TimeoutException around its use as failure to get the mutex.
    /// </summary>
    public static ContextMutexLock? EnterGlobalLock()
    {
        Debug.Assert(mutexGlobal != null, nameof(mutexGlobal) + " != null");
        return new ContextMutexLock(mutexGlobal, TimeSpan.FromSeconds(2));
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // We have to tap this event since we don't have access to constructor
        DispatcherUnhandledException += App_DispatcherUnhandledException!;

        // Must come before any use of LoggerFactory, since later lines dereference it with the
        // null-forgiving operator.
        InitializeLogging();

        LoggerFactory!.CreateLogger<App>().LogInformation("Application launch with args {args}", string.Join(",", e.Args));

        // Upgrade Settings
        UpgradeSettings();

        // Setup global mutex
        mutexGlobal = new Mutex(false, "Global\\UsageDbMutex");

        // Look for "--scan" argument
        if (e.Args.Contains("--scan"))
        {
            // Runs synchronously on the startup thread, so Shutdown is reached only after the scan
            // finishes or its lock times out.
            RunConsoleMode();

            // Now shutdown
            Shutdown();
        }
        else
        {
            RunGuiMode();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        LoggerFactory!.CreateLogger<App>().LogInformation("Application terminating");

        Debug.Assert(mutexGlobal != null, nameof(mutexGlobal) + " != null");
        // The assert assumes OnStartup got as far as creating the mutex.
        mutexGlobal.Dispose();
        base.OnExit(e);
    }

    internal static DbContextOptions<UsageDbContext> GetContextOptions()
    {
        var optionBuilder = new DbContextOptionsBuilder<UsageDbContext>();
        // Both modes open this same file, and UseNodaTime lets the context map NodaTime types.
        var file = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "usage.db");
        optionBuilder.UseSqlite("Data Source=" + file, x => x.UseNodaTime()).EnableSensitiveDataLogging();
        return optionBuilder.Options;
    }

    private void RunConsoleMode()
    {
        var log = LoggerFactory!.CreateLogger<App>();
        log.LogInformation("Starting CLI");

        try
        {
            // Acquire lock
            using var lck = EnterGlobalLock();

            // The lock from EnterGlobalLock is a using variable, so it stays held until the end of
            // the try block, covering the whole scan.
            var contextFactory = new UsageDbContextFactory(GetContextOptions());
            var data = new Data(contextFactory);

            FilterManager = new FilterManager(data);

            // Blocks until the scan completes. The ConfigureAwait(false) inside
            // RunConsoleModeAsync keeps its continuations off the blocked dispatcher thread, which
            // avoids a deadlock.
            RunConsoleModeAsync(data).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            log.LogError("Unable to acquire mutex, skipping scan");
        }
    }

    private static async Task RunConsoleModeAsync(Data data)
    {
        var notes = new Notes();

        // Scan servers
        await notes.ScanServersAsync(data, null).ConfigureAwait(false);
    }

    private void RunGuiMode()
    {
        LoggerFactory!.CreateLogger<App>().LogInformation("Starting GUI");

        // Set accent color https://stackoverflow.com/questions/54681883/wpf-change-color-theme-at-runtime
        Office2013Palette.Palette.AccentColor =
            (Color)ColorConverter.ConvertFromString("#FF42BDA7");

        // The window is created first because AppViewModel takes it as an argument. DataContext is
        // set before Show so bindings resolve on first display. GUI mode does not take the global
        // mutex here.
        var window = new UsageWindow();
        IWindowFactory windowFactory = new WindowFactory();

        var contextFactory = new UsageDbContextFactory(GetContextOptions());
        var data = new Data(contextFactory);

        FilterManager = new FilterManager(data);

        var model = new AppViewModel(data, windowFactory, window);
        window.DataContext = model;

        window.Show();
    }

    private static void InitializeLogging()
    {
        var logPath = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "logs", "log.txt");

        // Logs Debug and above, and Notes down to Verbose. With shared set to true, several
        // processes can append to the same file, and the ProcessId enricher tells their lines
        // apart. Files roll daily.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override(typeof(Notes).FullName!, Serilog.Events.LogEventLevel.Verbose)
            .Enrich.WithProcessId()
            .WriteTo.File(logPath,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [PID:{ProcessId}] {Message:lj}{NewLine}{Exception}",
                shared: true,
                rollingInterval: RollingInterval.Day)
            .CreateLogger();

        LoggerFactory = new SerilogLoggerFactory(Log.Logger);
    }

    private static void UpgradeSettings()
    {
        // After Upgrade copies the previous settings, the flag is cleared and saved so later
        // launches skip the upgrade.
        if (Belroto.Audit.Usage.Properties.Settings.Default.UpgradeRequired)
        {
            Belroto.Audit.Usage.Properties.Settings.Default.Upgrade();
            Belroto.Audit.Usage.Properties.Settings.Default.UpgradeRequired = false;
            Belroto.Audit.Usage.Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// Keeps the first unhandled exception for the life of the process, so any later exception
    /// takes the recursive branch.
    /// </summary>
    private static Exception? originalException;

    private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var log = LoggerFactory?.CreateLogger<App>();
        
        // Handled is never set here, so WPF goes on with its default handling once this returns.
        // The logger is null-conditional so this still works if logging failed to initialise.
        if (originalException != null)
        {
            MessageBox.Show(
                $"Recursive error '{e.Exception}'\n" +
                $"trying to display {originalException.Message}.\n\nPress Ctrl-C to copy message.",
                "Fatal Error - Usage will terminate");

            log?.LogError(e.Exception, "Unable to display exception. Original exception: {OriginalExceptionMessage}",
                originalException.Message);
        }
        else
        {
            originalException = e.Exception;
            try
            {
                MessageBox.Show($"Fatal error '{e.Exception}'\n\nPress Ctrl-C to copy message.",
                    "Fatal Error - Usage will terminate");

                log?.LogError(e.Exception, "Fatal error");
            }
            catch (Exception x)
            {
                // Runs only if showing or logging the first error throws; it reports both the new
                // error and the original message.
                MessageBox.Show($"Unable to display exception. Error '{x}'\n" +
                                $"trying to display '{e.Exception.Message}'.\n\nPress Ctrl-C to copy message.",
                    "Fatal Error - Usage will terminate");

                log?.LogError(x, "Unable to display exception. Original exception: {OriginalExceptionMessage}",
                    e.Exception.Message);
            }
        }
    }

    private static void InstallDemoDatabase()
    {
        var file = Path.Combine(FileUtils.GetLocalApplicationDataPath(), "usage.db");
        if (!File.Exists(file))
        {
            using var httpClient = new HttpClient();
            var res = httpClient.GetAsync("https://demo-files.example/dist/usage/usage.demo.db").Result;
            res.EnsureSuccessStatusCode();

            using var fileStream = new FileStream(file, FileMode.CreateNew);
            res.Content.CopyToAsync(fileStream).Wait();
        }
    }
}
