// Stand-in for Nito.Mvvm.Async's NotifyTask (namespace Nito.Mvvm): a task whose result and state
// can be bound, notifying when the task completes.
using System.ComponentModel;

namespace Nito.Mvvm;

public static class NotifyTask
{
    public static NotifyTask<T> Create<T>(Task<T> task) => new(task);
}

/// <summary>Watches a task; its result is the default until the task succeeds.</summary>
public sealed class NotifyTask<T> : INotifyPropertyChanged
{
    private readonly Task<T> task;

    internal NotifyTask(Task<T> task)
    {
        this.task = task;
        _ = WatchAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public T Result => task.Status == TaskStatus.RanToCompletion ? task.Result : default!;

    public bool IsNotCompleted => !task.IsCompleted;

    private async Task WatchAsync()
    {
        try
        {
            await task;
        }
        catch
        {
            // A failed task leaves the default result.
        }

        foreach (var name in new[] { nameof(Result), nameof(IsNotCompleted) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
