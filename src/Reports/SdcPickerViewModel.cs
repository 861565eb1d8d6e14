/*
 * Drives the configuration picker: it lists the manager's configurations sorted by name and
 * grouped by selection type, tracks the selected one, and raises CloseRequested on OK. Delete
 * confirms through the window set as ModalOwner, removes the item from the manager and saves, then
 * keeps the on-screen list and selection in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using Telerik.Windows.Controls;
using Belroto.Audit.Usage.Core;

namespace Belroto.Audit.Usage.Reports;

public class SdcPickerViewModel : ViewModelBase
{
    private readonly SdcManager sdcManager;

    public SdcPickerViewModel(SdcManager sdcManager)
    {
        this.sdcManager = sdcManager;
        // Items is a snapshot; later manager changes reach it only through OnDelete.
        this.Items = new(sdcManager.Configurations.OrderBy(x => x.Name));
        this.SelectedItem = this.Items.First();

        this.OkCommand = new DelegateCommand((param) => this.OnOk());
        this.DeleteCommand = new DelegateCommand((param) => this.OnDelete());

        this.GroupedConfigurations = new()
        {
            Source = this.Items
        };
        this.GroupedConfigurations.GroupDescriptions.Add(new PropertyGroupDescription("Selection.Type"));
    }

    public event EventHandler CloseRequested;

    public object ModalOwner { get; set; }

    public ObservableCollection<SavedDataConfiguration> Items { get; }
    public CollectionViewSource GroupedConfigurations { get; private set; }
    public SavedDataConfiguration SelectedItem { get; set { field = value; OnPropertyChanged(nameof(SelectedItem)); } }

    public DelegateCommand OkCommand { get; }
    public DelegateCommand DeleteCommand { get; }

    private void OnOk()
    {
        this.OnCloseRequested();
    }

    private void OnDelete()
    {
        if (this.SelectedItem == null) return;
        var windowFactory = new WindowFactory();
        if (!windowFactory.Confirm(this.ModalOwner, $"Delete configuration '{this.SelectedItem.Name}'?")) return;

        this.sdcManager.Delete(this.SelectedItem);
        // If saving fails, the configuration is put back into the manager so memory matches the
        // file, and the list is left unchanged.
        try
        {
            this.sdcManager.Save();
        }
        catch (Exception e)
        {
            this.sdcManager.Add(this.SelectedItem);
            windowFactory.Alert(this.ModalOwner, $"Error '{e.Message}' deleting configuration '{this.SelectedItem.Name}'");
            return;
        }

        var index = this.Items.IndexOf(this.SelectedItem);
        this.Items.Remove(this.SelectedItem);

        // The selection stays at the same position: with three items, deleting index 2 selects the
        // new last item, and deleting index 0 selects the former second one. Removing the final
        // item clears the selection and closes.
        if (this.Items.Count == 0)
        {
            this.SelectedItem = null;
            this.OnOk();
        }
        else if (this.Items.Count <= index)
        {
            this.SelectedItem = this.Items.Last();
        }
        else
        {
            this.SelectedItem = this.Items[index];
        }
    }

    private void OnCloseRequested()
    {
        this.CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
