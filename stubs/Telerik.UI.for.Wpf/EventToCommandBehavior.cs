// Stand-in for Telerik UI for WPF's EventToCommandBehavior, EventBinding and EventBindingCollection
// (Telerik.Windows.Controls): an attached collection of event bindings, each of which hooks the named
// event of the element it is attached to and runs its command when the event is raised.
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Telerik.Windows.Controls;

/// <summary>Attaches <see cref="EventBinding"/>s to an element.</summary>
public static class EventToCommandBehavior
{
    // Registered under another name so that XAML adds to the collection that GetEventBindings makes.
    private static readonly DependencyProperty EventBindingsProperty = DependencyProperty.RegisterAttached(
        "ShadowEventBindings", typeof(EventBindingCollection), typeof(EventToCommandBehavior));

    /// <summary>The element's event bindings, made (empty) on first use.</summary>
    public static EventBindingCollection GetEventBindings(DependencyObject obj)
    {
        if (obj.GetValue(EventBindingsProperty) is not EventBindingCollection bindings)
        {
            bindings = new EventBindingCollection(obj);
            obj.SetValue(EventBindingsProperty, bindings);
        }

        return bindings;
    }
}

/// <summary>The event bindings of one element; a binding hooks the element's event while it is in the collection.</summary>
public class EventBindingCollection : FreezableCollection<EventBinding>
{
    private readonly DependencyObject? owner;

    public EventBindingCollection()
    {
    }

    internal EventBindingCollection(DependencyObject owner)
    {
        this.owner = owner;
        ((System.Collections.Specialized.INotifyCollectionChanged)this).CollectionChanged += (_, e) =>
        {
            foreach (EventBinding binding in e.OldItems ?? Array.Empty<EventBinding>())
                binding.Detach();
            foreach (EventBinding binding in e.NewItems ?? Array.Empty<EventBinding>())
                binding.Attach(owner);
        };
    }

    protected override Freezable CreateInstanceCore() => new EventBindingCollection();
}

/// <summary>Runs <see cref="Command"/> when the event named <see cref="EventName"/> is raised, with the
/// event's data as the parameter when <see cref="PassEventArgsToCommand"/>.</summary>
public class EventBinding : Freezable
{
    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
        nameof(Command), typeof(ICommand), typeof(EventBinding));

    public static readonly DependencyProperty EventNameProperty = DependencyProperty.Register(
        nameof(EventName), typeof(string), typeof(EventBinding), new PropertyMetadata(null, (d, _) => ((EventBinding)d).Rehook()));

    public static readonly DependencyProperty PassEventArgsToCommandProperty = DependencyProperty.Register(
        nameof(PassEventArgsToCommand), typeof(bool), typeof(EventBinding));

    private static readonly MethodInfo OnEventMethod = typeof(EventBinding).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!;

    private DependencyObject? target;
    private EventInfo? hookedEvent;
    private Delegate? handler;

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public string? EventName
    {
        get => (string?)GetValue(EventNameProperty);
        set => SetValue(EventNameProperty, value);
    }

    public bool PassEventArgsToCommand
    {
        get => (bool)GetValue(PassEventArgsToCommandProperty);
        set => SetValue(PassEventArgsToCommandProperty, value);
    }

    internal void Attach(DependencyObject element)
    {
        target = element;
        Rehook();
    }

    internal void Detach()
    {
        Unhook();
        target = null;
    }

    protected override Freezable CreateInstanceCore() => new EventBinding();

    private void Rehook()
    {
        Unhook();
        if (target == null || string.IsNullOrEmpty(EventName))
            return;

        var eventInfo = target.GetType().GetEvent(EventName, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new ArgumentException($"{target.GetType().Name} has no event '{EventName}'.");
        handler = Delegate.CreateDelegate(eventInfo.EventHandlerType!, this, OnEventMethod);
        eventInfo.AddEventHandler(target, handler);
        hookedEvent = eventInfo;
    }

    private void Unhook()
    {
        if (target != null && hookedEvent != null && handler != null)
            hookedEvent.RemoveEventHandler(target, handler);
        hookedEvent = null;
        handler = null;
    }

    private void OnEvent(object sender, EventArgs e)
    {
        var parameter = PassEventArgsToCommand ? e : null;
        if (Command is { } command && command.CanExecute(parameter))
            command.Execute(parameter);
    }
}
