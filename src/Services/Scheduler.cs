/*
 * Reads and creates daily Windows scheduled tasks that run this program with --scan. Tasks sit in
 * a company\product folder and are named by their description, which serves as the lookup key for
 * IsScheduled and as the name Schedule registers or replaces.
 */
using Microsoft.Win32.TaskScheduler;
using System.IO;
using System.Security.Principal;
namespace Belroto.Audit.Usage.Services;

internal class Scheduler {
    private string company;
    private string product;

    public Scheduler(string company, string product) {
        this.company = company;
        this.product = product;
    }

    public bool IsScheduled(string description) {
        using TaskService taskService = new();
        TaskFolder taskFolder = taskService.GetFolder($"{company}\\{product}");
        // No folder means nothing was ever scheduled.
        if(taskFolder == null) {
            return false;
        }
        try {
            // The indexer throws for an unknown name; any exception counts as not scheduled.
            _ = taskFolder.Tasks[description];
            return true;
        } catch { }
        return false;
    }

    public void Schedule(string description, TimeSpan time) {
        using TaskService taskService = new();
        TaskFolder taskFolder = taskService.GetFolder($"{company}\\{product}");
        if(taskFolder == null) {
            // Reuses an existing company folder and creates only what is missing.
            TaskFolder companyTaskFolder = taskService.GetFolder(company) ?? taskService.RootFolder.CreateFolder(company);
            taskFolder = companyTaskFolder.CreateFolder(product);
        }

        string exePath = Environment.ProcessPath!;
        TaskDefinition taskDefinition = taskService.NewTask();
        taskDefinition.RegistrationInfo.Description = description;
        DateTime start = DateTime.Today + time;
        // A time already passed today starts tomorrow: at 10:00 with time 02:00 the first run is
        // tomorrow at 02:00.
        if(start < DateTime.Now) {
            start = start.AddDays(1);
        }
        taskDefinition.Triggers.Add(new DailyTrigger {
            DaysInterval = 1,
            StartBoundary = start
        });
        // Runs the current executable from its own folder.
        taskDefinition.Actions.Add(new ExecAction(exePath, "--scan", Path.GetDirectoryName(exePath)));
        // Missed runs start once the machine is available, and a new run is skipped while one is
        // still running.
        taskDefinition.Settings.StartWhenAvailable = true;
        taskDefinition.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
        // Replaces any task of the same name, and runs under the logged-on user's interactive
        // session.
        taskFolder.RegisterTaskDefinition(description, taskDefinition, TaskCreation.CreateOrUpdate, null, null,
                                          TaskLogonType.InteractiveToken, null);
    }
}
