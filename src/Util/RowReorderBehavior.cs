/*
 * Lets the rows of a RadGridView be dragged into a new order through an attached IsEnabled
 * property. Enabling it turns on AllowDrop and hooks mouse-down, mouse-move and drop. A
 * left-button move from a row beyond the system drag distance starts a drag carrying that row's
 * item. Dropping the item on another row moves it to that row's index in the ItemsSource, which
 * must be an IList.
 */
using System.Collections;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Belroto.Audit.Usage.Util;

/// <summary>
/// Lets the rows of a grid be dragged into a new order in its items source.
/// </summary>
public static class RowReorderBehavior
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(RowReorderBehavior), new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RadGridView grid)
        {
            return;
        }

        grid.AllowDrop = (bool)e.NewValue;
        // Handlers are removed before being added, so enabling twice does not hook them twice and
        // disabling leaves none.
        grid.PreviewMouseLeftButtonDown -= Grid_PreviewMouseLeftButtonDown;
        grid.PreviewMouseMove -= Grid_PreviewMouseMove;
        grid.Drop -= Grid_Drop;
        if (grid.AllowDrop)
        {
            grid.PreviewMouseLeftButtonDown += Grid_PreviewMouseLeftButtonDown;
            grid.PreviewMouseMove += Grid_PreviewMouseMove;
            grid.Drop += Grid_Drop;
        }
    }

    /// <summary>
    /// Shared by every grid using the behavior; it holds the last left-button press on any of them.
    /// </summary>
    private static Point pressedAt;

    private static void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Uses the same reference point as the move handler, so their difference is the distance
        // dragged.
        pressedAt = e.GetPosition(null);
    }

    private static void Grid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        var moved = e.GetPosition(null) - pressedAt;
        if (e.LeftButton == MouseButtonState.Pressed && RowOf(e.OriginalSource) is { } row
            && (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
        {
            // The data is keyed by this type, so Grid_Drop only accepts drags that this behavior
            // started.
            DragDrop.DoDragDrop(row, new DataObject(typeof(RowReorderBehavior), row.DataContext), DragDropEffects.Move);
        }
    }

    private static void Grid_Drop(object sender, DragEventArgs e)
    {
        var item = e.Data.GetData(typeof(RowReorderBehavior));
        var target = RowOf(e.OriginalSource)?.DataContext;
        // Drops outside a row, onto the dragged item itself, or on a grid whose source is not an
        // IList are ignored.
        if (((RadGridView)sender).ItemsSource is not IList items || item == null || target == null || item == target)
        {
            return;
        }

        // The index is taken before removal. Given [A,B,C], dragging A onto C gives [B,C,A] (after
        // the target), while dragging C onto A gives [C,A,B] (before it).
        var index = items.IndexOf(target);
        items.Remove(item);
        items.Insert(index, item);
    }

    private static GridViewRow? RowOf(object source)
    {
        var element = source as DependencyObject;
        // Walks up the visual tree from the element hit to the row containing it, and returns null
        // when there is none.
        while (element != null && element is not GridViewRow)
        {
            element = VisualTreeHelper.GetParent(element);
        }
        return element as GridViewRow;
    }
}
