using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Wizard;

namespace Belroto.Audit.Usage.Core;

/// <summary>
/// First run wizard.
/// </summary>
public partial class ConfigurationWizard : RadWindow
{
    public ConfigurationWizard()
    {
        InitializeComponent();
    }

    protected override void OnClosed()
    {
        // A null result means the window closed without the wizard finishing. Unsaved setting
        // edits are then reloaded away, and the result becomes false.
        if (this.DialogResult == null)
        {
            ConfigurationViewModel.Cancel();
            this.DialogResult = false;
        }
    }

    /// <summary>
    /// Update view-model with new password being typed.
    /// </summary>
    private void RadPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Each change is copied into the view-model, which encrypts and stores it. If the sender
        // is not a RadPasswordBox, an empty password is stored.
        var passwordBox = sender as RadPasswordBox;
        ((ConfigurationViewModel)this.DataContext).IdFilePassword = passwordBox?.Password ?? "";
    }

    private void RadWizard_Completed(object sender, WizardCompletedEventArgs e)
    {
        this.Close();
        this.DialogResult = e.Action == WizardCompletionAction.Finish;
    }

    /// <summary>
    /// Special handling for "<Scan>" as a valid entry, where 1. we load available servers and 2.
    /// re-open the combobox.
    /// </summary>
    private void RadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting the placeholder starts a server lookup instead of being taken as a server
        // name.
        if (e.AddedItems.Contains("<Scan>"))
        {
            ((ConfigurationViewModel)this.DataContext).LoadAvailableServers();
            // Reopening is posted so that it runs after this handler returns, once the item list
            // has been replaced.
            e.Handled = true;
            // Re-open the combobox
            SynchronizationContext.Current?.Post((object o) =>
            {
                ((RadComboBox)sender).IsDropDownOpen = true;
            }, null);
        }
    }
}
