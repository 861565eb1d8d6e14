/*
 * Code-behind for the main window. Holding either Shift key shows three advanced menu entries (a
 * separator, adviser import and log convert), and releasing it hides them again. The window's
 * screen placement is restored when it loads and saved before it closes, both under the same key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Belroto.Audit.Usage.Util;

namespace Belroto.Audit.Usage.Core;

public partial class UsageWindow : RadWindow
{
    public UsageWindow()
    {
        InitializeComponent();

        KeyDown += UsageWindow_KeyDown;
        KeyUp += UsageWindow_KeyUp;

        // The advanced entries start hidden, so they appear only while Shift is held down.
        ShowAdvancedMenuItems(Visibility.Collapsed);
    }

    private void UsageWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
        {
            ShowAdvancedMenuItems(Visibility.Visible);
        }
    }

    private void UsageWindow_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
        {
            ShowAdvancedMenuItems(Visibility.Collapsed);
        }
    }

    private void ShowAdvancedMenuItems(Visibility visibility)
    {
        AdvancedMenuSeparator.Visibility = visibility;
        AdvancedMenuAdviserImport.Visibility = visibility;
        AdvancedMenuLogConvert.Visibility = visibility;
    }

    private void RadMenuItem_Exit_Click(object sender, RadRoutedEventArgs e)
    {
        Close();
    }

    private void UsageWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Looks up the WPF window hosting this RadWindow; when there is none, there is nothing to
        // place, so the handler returns.
        var window = Window.GetWindow(sender as RadWindow);
        if (window == null)
        {
            return;
        }

        // The same key is used in PreviewClosed, so the layout saved on closing is the one
        // restored here next time.
        WindowPlacement.LoadPlacement(window, "MainWindowLayout");
    }

    private void UsageWindow_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
    {
        var window = Window.GetWindow(sender as RadWindow);
        if (window == null)
        {
            return;
        }

        WindowPlacement.SavePlacement(window, "MainWindowLayout");
    }
}
