// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls and Telerik.Windows): the view-model base,
// the command, the plain controls, the menus, the docking panes, the busy indicator, the property grid
// and the Office2013 palette, each holding only what the program's code and XAML use.
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;
using Telerik.Windows.Controls.Data.PropertyGrid;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Data.PropertyGrid")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.GridView")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Wizard")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Data")]

namespace Telerik.Windows
{
    /// <summary>Routed event data of the Telerik controls' own routed events (RadMenuItem.Click).</summary>
    public class RadRoutedEventArgs(RoutedEvent routedEvent, object source) : RoutedEventArgs(routedEvent, source)
    {
        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            if (genericHandler is EventHandler<RadRoutedEventArgs> handler)
                handler(genericTarget, this);
            else
                base.InvokeEventHandler(genericHandler, genericTarget);
        }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>Base of the view-models: notifies property changes and is disposable.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string? propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>A command that runs its action, when its predicate (if any) allows.</summary>
    public class DelegateCommand(Action<object> execute, Predicate<object>? canExecute) : ICommand
    {
        public DelegateCommand(Action<object> execute) : this(execute, null)
        {
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter!) ?? true;

        public void Execute(object? parameter) => execute(parameter!);

        public void InvalidateCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class RadButton : Button;

    public class RadComboBox : ComboBox;

    /// <summary>A text box that keeps a watermark.</summary>
    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty = DependencyProperty.Register(
            nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox));

        public object? WatermarkContent
        {
            get => GetValue(WatermarkContentProperty);
            set => SetValue(WatermarkContentProperty, value);
        }
    }

    /// <summary>A password box (WPF's is sealed, so this one holds one) that raises PasswordChanged and keeps a watermark.</summary>
    public class RadPasswordBox : ContentControl
    {
        public static readonly RoutedEvent PasswordChangedEvent = PasswordBox.PasswordChangedEvent.AddOwner(typeof(RadPasswordBox));

        public static readonly DependencyProperty WatermarkContentProperty = DependencyProperty.Register(
            nameof(WatermarkContent), typeof(object), typeof(RadPasswordBox));

        public object? WatermarkContent
        {
            get => GetValue(WatermarkContentProperty);
            set => SetValue(WatermarkContentProperty, value);
        }

        private readonly PasswordBox box = new();

        public RadPasswordBox() => Content = box;

        public string Password
        {
            get => box.Password;
            set => box.Password = value;
        }

        public event RoutedEventHandler PasswordChanged
        {
            add => AddHandler(PasswordChangedEvent, value);
            remove => RemoveHandler(PasswordChangedEvent, value);
        }
    }

    public class RadMenu : Menu;

    public class RadMenuSeparatorItem : Separator;

    /// <summary>A menu item whose Click carries a <see cref="RadRoutedEventArgs"/>.</summary>
    public class RadMenuItem : MenuItem
    {
        public static new readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            "Click", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadMenuItem));

        public new event EventHandler<RadRoutedEventArgs> Click
        {
            add => AddHandler(ClickEvent, value);
            remove => RemoveHandler(ClickEvent, value);
        }

        protected override void OnClick()
        {
            base.OnClick();
            RaiseEvent(new RadRoutedEventArgs(ClickEvent, this));
        }
    }

    /// <summary>A context menu that knows the element it was opened on, attached to an element as its context menu.</summary>
    public class RadContextMenu : ContextMenu
    {
        public static new readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu), new PropertyMetadata(null,
                (d, e) => ((FrameworkElement)d).ContextMenu = (RadContextMenu?)e.NewValue));

        private DependencyObject? clicked;

        public static RadContextMenu? GetContextMenu(DependencyObject element) => (RadContextMenu?)element.GetValue(ContextMenuProperty);

        public static void SetContextMenu(DependencyObject element, RadContextMenu? value) => element.SetValue(ContextMenuProperty, value);

        protected override void OnOpened(RoutedEventArgs e)
        {
            clicked = PlacementTarget?.InputHitTest(Mouse.GetPosition(PlacementTarget)) as DependencyObject;
            base.OnOpened(e);
        }

        /// <summary>The element of type T that holds the element under the mouse when the menu opened.</summary>
        public T? GetClickedElement<T>() where T : DependencyObject
        {
            for (var element = clicked; element != null;
                 element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            {
                if (element is T found)
                    return found;
            }

            return null;
        }
    }

    /// <summary>The docking area: a dock panel of panes whose shown/hidden layout saves to and loads from a stream;
    /// its split containers dock on their sides and its document host fills the rest.</summary>
    public class RadDocking : DockPanel
    {
        public object? DocumentHost { get; set; }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            if (DocumentHost is UIElement host)
                Children.Add(host);
        }

        public void SaveLayout(Stream destination) =>
            new XElement("RadDocking", Panes().Select(pane =>
                new XElement("RadPane", new XAttribute("Name", pane.Name), new XAttribute("IsHidden", pane.IsHidden))))
                .Save(destination);

        public void LoadLayout(Stream source)
        {
            var hidden = XElement.Load(source).Elements("RadPane")
                .ToDictionary(pane => (string?)pane.Attribute("Name") ?? "", pane => (bool?)pane.Attribute("IsHidden") ?? false);
            foreach (var pane in Panes())
            {
                if (hidden.TryGetValue(pane.Name, out var isHidden))
                    pane.IsHidden = isHidden;
            }
        }

        private IEnumerable<RadPane> Panes() => Descendants(this).OfType<RadPane>();

        private static IEnumerable<object> Descendants(object parent) =>
            parent is DependencyObject element
                ? LogicalTreeHelper.GetChildren(element).Cast<object>().SelectMany(child => Descendants(child).Prepend(child))
                : [];
    }

    /// <summary>A pane of <see cref="RadDocking"/>: its header over its content, collapsed while hidden.</summary>
    public class RadPane : HeaderedContentControl
    {
        public static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register(
            nameof(IsHidden), typeof(bool), typeof(RadPane), new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((RadPane)d).Visibility = (bool)e.NewValue ? Visibility.Collapsed : Visibility.Visible));

        public RadPane()
        {
            // The header docked over the content, which fills the rest (the default template stacks them).
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            header.SetValue(MarginProperty, new Thickness(4, 2, 4, 2));
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(header);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(RadPane)) { VisualTree = panel };
        }

        public bool IsHidden
        {
            get => (bool)GetValue(IsHiddenProperty);
            set => SetValue(IsHiddenProperty, value);
        }
    }

    /// <summary>Shows its content, with the wait cursor while busy, and over it then its busy content.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false,
                (d, e) => ((RadBusyIndicator)d).Cursor = (bool)e.NewValue ? Cursors.Wait : null));

        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(
            nameof(BusyContent), typeof(object), typeof(RadBusyIndicator));

        public RadBusyIndicator()
        {
            // The content, and while busy a box with the busy content that covers (and so blocks) it.
            var busy = new FrameworkElementFactory(typeof(ContentPresenter));
            busy.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BusyContentProperty));
            busy.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busy.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var cover = new FrameworkElementFactory(typeof(Border));
            cover.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF)));
            cover.SetBinding(VisibilityProperty, new Binding(nameof(IsBusy))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter(),
            });
            cover.AppendChild(busy);
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            grid.AppendChild(cover);
            Template = new ControlTemplate(typeof(RadBusyIndicator)) { VisualTree = grid };
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public object? BusyContent
        {
            get => GetValue(BusyContentProperty);
            set => SetValue(BusyContentProperty, value);
        }
    }

    /// <summary>Lists the public properties of <see cref="Item"/>, one read-only field each, raising FieldLoaded as each loads.</summary>
    public class RadPropertyGrid : ItemsControl
    {
        public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
            nameof(Item), typeof(object), typeof(RadPropertyGrid), new PropertyMetadata(null,
                (d, e) => ((RadPropertyGrid)d).CreateFields(e.NewValue)));

        public object? Item
        {
            get => GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        public event EventHandler<FieldEventArgs>? FieldLoaded;

        private void CreateFields(object? item)
        {
            Items.Clear();
            foreach (var property in item?.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance) ?? [])
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                    continue;

                var value = new TextBlock();
                value.SetBinding(TextBlock.TextProperty, new Binding(property.Name) { Source = item, Mode = BindingMode.OneWay });
                var field = new Field { Header = property.Name, Content = value };
                field.Loaded += (_, _) => FieldLoaded?.Invoke(this, new FieldEventArgs(field));
                Items.Add(field);
            }
        }
    }

    /// <summary>The Office2013 theme's palette.</summary>
    public sealed class Office2013Palette : DependencyObject
    {
        public static readonly DependencyProperty AccentColorProperty = DependencyProperty.Register(
            nameof(AccentColor), typeof(Color), typeof(Office2013Palette));

        public static Office2013Palette Palette { get; } = new();

        public Color AccentColor
        {
            get => (Color)GetValue(AccentColorProperty);
            set => SetValue(AccentColorProperty, value);
        }
    }
}

namespace Telerik.Windows.Controls.Data.PropertyGrid
{
    /// <summary>One property of <see cref="RadPropertyGrid"/>: its name over its value.</summary>
    public class Field : HeaderedContentControl;

    public class FieldEventArgs(Field field) : EventArgs
    {
        public Field Field { get; } = field;
    }
}
