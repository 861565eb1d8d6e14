/*
 * Opens the application's modal dialogs for callers that pass only an owner object, which each
 * method casts to a ContentControl (null when it is not one). Dialogs that report a result turn it
 * into a bool, string or selection, giving false or null when no result was set. Confirm and
 * Prompt read their answer in a Closed callback. ShowProgress starts asynchronous work and shows a
 * cancellable progress dialog only if the work outlasts a short delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belroto.Audit.Usage.Core.Filter;
using Belroto.Audit.Usage.LogConvert;
using Belroto.Audit.Usage.Reports;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core;

internal class WindowFactory : IWindowFactory
{
    public bool RunConfiguration(object modalOwner)
    {
        var configurationWizard = new ConfigurationWizard();
        configurationWizard.Owner = modalOwner as ContentControl;
        configurationWizard.DataContext = new ConfigurationViewModel(this, configurationWizard);

        configurationWizard.ShowDialog();
        // A DialogResult that was never set counts as false.
        return configurationWizard.DialogResult ?? false;
    }

    public bool Confirm(object modalOwner, string message)
    {
        var answer = false;

        // The local answer is read as soon as Confirm returns, so the result depends on Closed
        // having run by then; until it does, false is returned.
        RadWindow.Confirm(new DialogParameters
        {
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Width = 250
            },
            Owner = modalOwner as ContentControl,

            Closed = (_, args) =>
            {
                answer = args.DialogResult!.Value;
            }
        });

        return answer;
    }

    public string Prompt(object modalOwner, string message, string defaultValue = null)
    {
        // Stays null unless the Closed callback stores the dialog's PromptResult.
        string answer = null;

        RadWindow.Prompt(new DialogParameters
        {
            Content = message,
            Owner = modalOwner as ContentControl,

            Closed = (_, args) =>
            {
                answer = args.PromptResult;
            },

            DefaultPromptResultValue = defaultValue
        });

        return answer;
    }

    public void Alert(object modalOwner, string message)
    {
        RadWindow.Alert(new DialogParameters
        {
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Width = 250
            },
            Owner = modalOwner as ContentControl
        });
    }

    public void ShowLicenseDialog(object modalOwner)
    {
        var licenseDialog = new LicenseDialog {Owner = modalOwner as ContentControl};
        licenseDialog.ShowDialog();
    }

    public void ShowAboutDialog(object modalOwner, Data data)
    {
        var aboutDialog = new AboutDialog
        {
            Owner = modalOwner as ContentControl,
            DataContext = new AboutViewModel(data)
        };
        aboutDialog.ShowDialog();
    }

    public bool ShowAdviserImportDialog(object modalOwner, Adviser.AdviserImport ai)
    {
        var adviserImportDialog = new Adviser.AdviserImportDialog(new Adviser.AdviserImportViewModel(ai))
            {Owner = modalOwner as ContentControl};
        adviserImportDialog.ShowDialog();
        return adviserImportDialog.DialogResult ?? false;
    }

    public void ShowFiltersDialog(object modalOwner)
    {
        var filtersDialog = new FiltersDialog {Owner = modalOwner as ContentControl};
        filtersDialog.ShowDialog();
    }

    public bool ShowLogConvertDialog(object modalOwner, Belroto.Audit.Usage.LogConvert.LogConvert lc)
    {
        var logConvertDialog = new LogConvertDialog(new LogConvertViewModel(lc))
            {Owner = modalOwner as ContentControl};
        logConvertDialog.ShowDialog();
        return logConvertDialog.DialogResult ?? false;
    }

    public void ShowExportDataDialog(object modalOwner, Data data)
    {
        var dataExportDialog = new DataExportDialog(new DataExportViewModel(data)) {Owner = modalOwner as ContentControl};
        dataExportDialog.ShowDialog();
    }

    public bool ShowAddColumnsDialog(object modalOwner, AddColumnsViewModel viewModel)
    {
        var addColumnsDialog = new AddColumnsDialog(viewModel) {Owner = modalOwner as ContentControl};
        addColumnsDialog.ShowDialog();
        return addColumnsDialog.DialogResult ?? false;
    }

    public SavedDataConfiguration? ShowSdcPicker(object modalOwner, SdcManager sdcManager)
    {
        var viewModel = new SdcPickerViewModel(sdcManager);
        var sdcPickerDialog = new SdcPickerDialog(viewModel) {Owner = modalOwner as ContentControl};
        sdcPickerDialog.ShowDialog();
        // The selection is returned only when DialogResult is exactly true; false or null gives
        // null, even if an item was selected.
        return sdcPickerDialog.DialogResult == true ? viewModel.SelectedItem : null;
    }

    public async Task<T> ShowProgress<T>(object modalOwner, Func<IProgress<string>, CancellationToken, Task<T>> workAsync, string title = "")
    {
        var showDelay = TimeSpan.FromMilliseconds(300);      // we MAY show the dialog after this delay

        // Stays default(T) when the work ends cancelled, because the Loaded handler swallows the
        // exception and only faults are rethrown below.
        var taskResult = default(T);

        var progressDialog = new ProgressDialog
        {
            Owner = modalOwner as ContentControl
        };

        var viewModel = (ProgressViewModel)progressDialog.DataContext;
        // Progress<T> posts reports to the context it was created on, so when it is built on the
        // UI thread, background reports set Text there.
        var progress = new Progress<string>(text => { viewModel.Text = text; });

        if (!string.IsNullOrEmpty(title)) viewModel.Title = title;
        // The work starts here, before any delay or dialog, using the view model's cancellation
        // token.
        var workingTask = workAsync(progress, viewModel.Token);

        // Once the dialog is on screen, this handler waits for the work, then closes the dialog,
        // which ends the modal ShowDialog call below.
        progressDialog.Loaded += async (_, _) =>
        {
            try
            {
                taskResult = await workingTask;
            }
            catch (Exception)
            {
                // a fault reaches the caller once the dialog has closed
            }
            finally
            {
                progressDialog.Close();
                // If Closed fires after this, Cancel finds no source and does nothing.
                viewModel.Dispose();
            }
        };

        // Closing the dialog by any means cancels the token, so cooperative work can stop early.
        progressDialog.Closed += (_, _) => { viewModel.Cancel(); };

        // Work that finishes within 300 ms returns without a dialog ever appearing.
        await Task.Delay(showDelay);

        // Awaiting a finished task returns its result, or rethrows its exception; a cancelled task
        // throws an OperationCanceledException.
        if (workingTask.IsCompleted)
        {
            taskResult = await workingTask;
        }
        else if (!workingTask.IsFaulted)
        {
            // Blocks until the dialog closes. If the user closes it before the work ends, the
            // token is cancelled and default(T) is returned while the work may still be running.
            progressDialog.ShowDialog();

            if (workingTask.IsFaulted)
            {
                // The fault was swallowed in the Loaded handler, so it is awaited again here to
                // rethrow it to the caller.
                await workingTask;
            }
        }

        return taskResult;
    }
}
