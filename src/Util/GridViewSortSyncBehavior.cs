/*
 * Keeps a RadGridView's sort descriptors and a bound ObservableCollection<GridSortInfo> in step,
 * in both directions. Setting the attached SortState property hooks the grid's Sorted, Loaded and
 * Unloaded events and an ItemsSource value-changed handler, then pushes the collection into the
 * grid. A user sort runs Grid_Sorted, which rewrites the collection from the grid's column sort
 * descriptors. A new ItemsSource or a reload runs ApplySort, which rebuilds the grid's descriptors
 * from the collection. One static flag stops either direction from firing the other while it runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Belroto.Audit.Usage.Util;

public static class GridViewSortSyncBehavior
{
    public static readonly DependencyProperty SortStateProperty =
        DependencyProperty.RegisterAttached(
            "SortState",
            typeof(ObservableCollection<GridSortInfo>),
            typeof(GridViewSortSyncBehavior),
            new PropertyMetadata(null, OnSortStateChanged));

    public static void SetSortState(DependencyObject element, ObservableCollection<GridSortInfo> value)
        => element.SetValue(SortStateProperty, value);

    public static ObservableCollection<GridSortInfo>? GetSortState(DependencyObject element)
        => (ObservableCollection<GridSortInfo>?)element.GetValue(SortStateProperty);

    private static void OnSortStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RadGridView grid)
        {
            return;
        }

        SubscribeToItemsSourceChanges(grid);

        // Removing before adding keeps a single subscription when SortState is set more than once
        // on the same grid; the same pattern is used for Loaded and Unloaded below.
        grid.Sorted -= Grid_Sorted;
        grid.Sorted += Grid_Sorted;

        // The descriptor holds each grid it watches until told to stop: stop while the grid is unloaded
        grid.Loaded -= Grid_Loaded;
        grid.Loaded += Grid_Loaded;
        grid.Unloaded -= Grid_Unloaded;
        grid.Unloaded += Grid_Unloaded;
    }

    private static void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        // Re-attaches the ItemsSource handler that Grid_Unloaded removed and reapplies the stored
        // sort, so a grid that is unloaded and loaded again resumes syncing.
        SubscribeToItemsSourceChanges((RadGridView)sender);
    }

    private static void Grid_Unloaded(object sender, RoutedEventArgs e)
    {
        // Removal matches on the same static handler that SubscribeToItemsSourceChanges added, so
        // it detaches exactly that registration.
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(RadGridView.ItemsSourceProperty, typeof(RadGridView))?
            .RemoveValueChanged(sender, Grid_ItemsSourceChangedHandler);
    }

    private static void SubscribeToItemsSourceChanges(RadGridView grid)
    {
        var dpd = System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(RadGridView.ItemsSourceProperty, typeof(RadGridView));

        if (dpd is not null)
        {
            // Remove-then-add keeps one registration when this runs from both the property change
            // and a later Loaded event.
            dpd.RemoveValueChanged(grid, Grid_ItemsSourceChangedHandler);
            dpd.AddValueChanged(grid, Grid_ItemsSourceChangedHandler);
        }

        ApplySort(grid);
    }

    private static void Grid_ItemsSourceChangedHandler(object? sender, EventArgs e)
    {
        if (sender is not RadGridView grid)
        {
            return;
        }

        ApplySort(grid);
    }

    /// <summary>
    /// Static, so it is shared by every grid using this behavior: while one grid is syncing, a sync
    /// on any other grid is skipped too.
    /// </summary>
    private static bool isSyncingSortState = false;

    private static void Grid_Sorted(object? sender, GridViewSortedEventArgs e)
    {
        if (isSyncingSortState)
        {
            return;
        }

        if (sender is not RadGridView grid)
        {
            return;
        }

        var sortState = GetSortState(grid);
        if (sortState is null)
        {
            return;
        }

        isSyncingSortState = true;

        // The collection is cleared and refilled in descriptor order, so it mirrors the grid's
        // current sort; descriptors that are not ColumnSortDescriptor are left out.
        sortState.Clear();

        foreach (var descriptor in grid.SortDescriptors.OfType<ColumnSortDescriptor>())
        {
            sortState.Add(new GridSortInfo
            {
                ColumnUniqueName = descriptor.Column.UniqueName,
                SortDirection = descriptor.SortDirection,
            });
        }

        isSyncingSortState = false;
    }

    private static void ApplySort(RadGridView grid)
    {
        var sortState = GetSortState(grid);
        if (sortState is null)
        {
            return;
        }

        ApplySort(grid, sortState);
    }

    private static void ApplySort(RadGridView grid, ObservableCollection<GridSortInfo> sortState)
    {
        // Grid_Sorted sets the same flag, so a rebuild is skipped while the collection is being
        // written, and any Sorted event raised by the changes below returns early in Grid_Sorted.
        if (isSyncingSortState)
        {
            return;
        }

        isSyncingSortState = true;

        grid.SortDescriptors.Clear();

        foreach (var item in sortState)
        {
            // Columns are looked up by UniqueName, the same key that Grid_Sorted stores, so stored
            // entries round-trip to their columns.
            var column = grid.Columns[item.ColumnUniqueName];
            var descriptor = new ColumnSortDescriptor { Column = column };
            descriptor.SortDirection = item.SortDirection;

            grid.SortDescriptors.Add(descriptor);
        }

        isSyncingSortState = false;
    }
}
