/*
 * Keeps a RadGridView's selected items and a bound list the same through an attached SelectedItems
 * property. Setting that property detaches any previous Sync and attaches a new one, which is kept
 * in a private attached property. Sync copies the whole contents of whichever side changed into
 * the other, using a flag to stop the copy from echoing back.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Util;

/// <summary>
/// Keeps a grid's selected items and a view-model's list the same, whichever of them changes.
/// </summary>
public static class GridViewSelectedItemsBehavior
{
    /// <summary>
    /// Only a RadGridView responds to this property; it is ignored on any other element.
    /// </summary>
    public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.RegisterAttached(
        "SelectedItems", typeof(IList), typeof(GridViewSelectedItemsBehavior), new PropertyMetadata(null, OnSelectedItemsChanged));

    /// <summary>
    /// Holds the grid's current Sync so that the next change can detach it.
    /// </summary>
    private static readonly DependencyProperty SyncProperty = DependencyProperty.RegisterAttached(
        "Sync", typeof(Sync), typeof(GridViewSelectedItemsBehavior));

    public static IList? GetSelectedItems(DependencyObject element) => (IList?)element.GetValue(SelectedItemsProperty);

    public static void SetSelectedItems(DependencyObject element, IList? value) => element.SetValue(SelectedItemsProperty, value);

    private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RadGridView grid)
        {
            return;
        }

        ((Sync?)grid.GetValue(SyncProperty))?.Detach();
        // A null value, or one that is not an IList, leaves the grid with no sync.
        grid.SetValue(SyncProperty, e.NewValue is IList list ? new Sync(grid, list) : null);
    }

    private sealed class Sync
    {
        private readonly RadGridView grid;
        private readonly IList list;
        private bool syncing;

        public Sync(RadGridView grid, IList list)
        {
            this.grid = grid;
            this.list = list;

            grid.SelectedItems.CollectionChanged += Grid_SelectionChanged;
            // The list is watched only if it raises change notifications; otherwise its later
            // changes do not reach the grid.
            if (list is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged += List_CollectionChanged;
            }

            // The first copy runs from the list to the grid, so the view-model's selection takes
            // precedence at attach.
            List_CollectionChanged(list, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Detach()
        {
            grid.SelectedItems.CollectionChanged -= Grid_SelectionChanged;
            if (list is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged -= List_CollectionChanged;
            }
        }

        private void Grid_SelectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
            Copy(grid.SelectedItems, list);

        private void List_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
            Copy(list, grid.SelectedItems);

        /// <summary>
        /// Clearing and adding on the target raise its own CollectionChanged event, which calls
        /// Copy in the other direction. syncing makes that nested call return, since it would
        /// otherwise overwrite the source partway through the copy.
        /// </summary>
        private void Copy(IList from, IList to)
        {
            if (syncing)
            {
                return;
            }

            syncing = true;
            try
            {
                // The source is read into a snapshot before the target changes.
                var items = from.Cast<object>().ToList();
                to.Clear();
                foreach (var item in items)
                {
                    to.Add(item);
                }
            }
            finally
            {
                // Reset in finally so that a failed Add does not leave syncing stuck on true.
                syncing = false;
            }
        }
    }
}
