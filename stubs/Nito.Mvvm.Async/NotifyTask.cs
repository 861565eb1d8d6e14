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

    public bool IsCompleted => task.IsCompleted;

    public bool IsNotCompleted => !task.IsCompleted;

    public bool IsSuccessfullyCompleted => task.Status == TaskStatus.RanToCompletion;

    public bool IsFaulted => task.IsFaulted;

    /// <summary>The message of the task's (first) exception, or null.</summary>
    public string? ErrorMessage => task.Exception?.InnerException?.Message;

    private async Task WatchAsync()
    {
        try
        {
            await task;
        }
        catch
        {
            // The failure shows through IsFaulted and ErrorMessage.
        }

        foreach (var name in new[] { nameof(Result), nameof(IsCompleted), nameof(IsNotCompleted), nameof(IsSuccessfullyCompleted), nameof(IsFaulted), nameof(ErrorMessage) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
