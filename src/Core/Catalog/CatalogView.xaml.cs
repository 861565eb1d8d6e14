/*
 * Code-behind for a user control that shows databases and users in two grids, each beside a
 * details pane that is part of a docking layout. On load it restores both docking layouts by key,
 * and on unload it saves them under the same keys. Double-clicking either grid brings back its
 * details pane if it was hidden. Each context-menu handler selects the right-clicked row and
 * enables the ignore item. The database handler also sets which filter items are visible, and it
 * fills in their bold-formatted headers from the row's data.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Belroto.Audit.Usage.Util;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Belroto.Audit.Usage.Core.Catalog;

public partial class CatalogView : UserControl
{
    public CatalogView()
    {
        InitializeComponent();
    }

    private void CatalogView_Loaded(object sender, RoutedEventArgs e)
    {
        // These keys must match the ones in CatalogView_Unloaded, or the saved layout is never
        // read back.
        DatabaseDocking.LoadLayout("CatalogDatabaseLayout");
        UserDocking.LoadLayout("CatalogUserLayout");
    }

    private void CatalogView_Unloaded(object sender, RoutedEventArgs e)
    {
        DatabaseDocking.SaveLayout("CatalogDatabaseLayout");
        UserDocking.SaveLayout("CatalogUserLayout");
    }

    private void GridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DatabaseDetailsPane.IsHidden)
            DatabaseDetailsPane.IsHidden = false;
    }

    private void DatabaseContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Null when the menu opened over something other than a row, such as a header or empty
        // space. The ignore item is then disabled and the filter headers keep their previous text.
        var row = ((RadContextMenu)sender).GetClickedElement<GridViewRow>();
        if (row == null)
        {
            DbIgnoreMenu.IsEnabled = false;
            return;
        }

        DbIgnoreMenu.IsEnabled = true;
        // The right-clicked row becomes the grid's selection before the menu appears.
        row.IsSelected = true;

        var summary = (DatabaseSummaryViewModel)row.DataContext;
        // A database with its own template shows only the template item. Otherwise the three path
        // items are shown, and the template item appears only when there is an inherited template
        // name. For example, DbTemplateName "X" gives only "Databases with template X".
        if (!string.IsNullOrEmpty(summary.Database.DbTemplateName))
        {
            DbFilterMenuItem.Visibility = Visibility.Collapsed;
            DbPathFilterMenuItem.Visibility = Visibility.Collapsed;
            DbReplicaFilterMenuItem.Visibility = Visibility.Collapsed;
            DbTemplateFilterMenuItem.Visibility = Visibility.Visible;
            DbTemplateFilterMenuItem.Header = Format("Databases with template <Bold>" + summary.Database.DbTemplateName + "</Bold>");
        }
        else
        {
            DbFilterMenuItem.Visibility = Visibility.Visible;
            DbFilterMenuItem.Header = Format($"<Bold>{summary.Database.Pathname}</Bold> on <Bold>{summary.Server}</Bold>");

            DbPathFilterMenuItem.Visibility = Visibility.Visible;
            DbPathFilterMenuItem.Header = Format("<Bold>" + summary.Database.Pathname + "</Bold> on any server");

            DbReplicaFilterMenuItem.Visibility = Visibility.Visible;
            DbReplicaFilterMenuItem.Header = Format("<Bold>" + summary.Database.Pathname + "</Bold> and all replicas");

            if (string.IsNullOrEmpty(summary.Database.DbInheritTemplateName))
                DbTemplateFilterMenuItem.Visibility = Visibility.Collapsed;
            else
            {
                DbTemplateFilterMenuItem.Visibility = Visibility.Visible;
                DbTemplateFilterMenuItem.Header = Format("Databases with template <Bold>" + summary.Database.DbInheritTemplateName + "</Bold>");
            }
        }
    }

    private void UserContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var row = ((RadContextMenu)sender).GetClickedElement<GridViewRow>();
        if (row == null)
        {
            UserIgnoreMenu.IsEnabled = false;
            return;
        }
        UserIgnoreMenu.IsEnabled = true;
        row.IsSelected = true;

        var summary = (UserViewModel)row.DataContext;
        UserFilterMenuItem.Header = Format("Activity by <Bold>" + summary.Name + "</Bold>");
    }

    private void GridViewUsers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (UserDetailsPane.IsHidden)
            UserDetailsPane.IsHidden = false;
    }

    /// <summary>
    /// The template, with its &lt;Bold&gt; tags, goes to TextBlockHelper.SetFormattedText to fill a
    /// new TextBlock, which is used as the menu header.
    /// </summary>
    private static TextBlock Format(string template)
    {
        var answer = new TextBlock();
        TextBlockHelper.SetFormattedText(answer, template);
        return answer;
    }
}
