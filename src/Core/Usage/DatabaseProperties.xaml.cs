/*
 * User control that shows whatever object is assigned to its Item property. Item defaults to null,
 * and because it is a dependency property it can be set through data binding.
 */
using System.Windows;
using System.Windows.Controls;
using NodaTime.Extensions;

namespace Belroto.Audit.Usage.Core.Usage;

public partial class DatabaseProperties : UserControl
{
    public DatabaseProperties()
    {
        InitializeComponent();
    }

    public object Item
    {
        get => GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    public static readonly DependencyProperty ItemProperty =
        DependencyProperty.Register("Item", typeof(object), typeof(DatabaseProperties), new PropertyMetadata(null));
}
