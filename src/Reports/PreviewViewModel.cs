/*
 * Loads up to 50 rendered rows from a data provider in the background for a preview grid, starting
 * as soon as the view model is constructed. Rows are posted to the captured synchronization
 * context before being added to Data, IsWaitingForData clears with the first row, and Progress
 * jumps to 100 when loading ends, which hides the progress bar. OK cancels the load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Belroto.Audit.Usage.Reports;

public class PreviewViewModel : ViewModelBase
{
    private readonly IDataProvider dataProvider;
    private readonly CancellationTokenSource cts;
    private readonly SynchronizationContext syncContext;
    private readonly ObservableCollection<List<object>> data = [];
    private int progress;

    public PreviewViewModel(IDataProvider dataProvider)
    {
        this.dataProvider = dataProvider;
        this.cts = new CancellationTokenSource();
        // Must be constructed on the UI thread so that posted rows are added to Data there.
        this.syncContext = SynchronizationContext.Current;

        Task.Run(LoadData, cts.Token);

        OkCommand = new DelegateCommand((param) => OnOk());
        this.IsWaitingForData = true;
    }

    public List<string> Titles => this.dataProvider.Columns.Select(column => column.Title).ToList();

    public ObservableCollection<List<object>> Data => data;

    public bool IsWaitingForData
    {
        get;
        private set
        {
            if(field != value)
            {
                field = value;
                this.OnPropertyChanged(nameof(this.IsWaitingForData));
            }
        }
    }

    public int Progress
    {
        get => progress;
        private set
        {
            if(value != progress)
            {
                progress = value;
                this.OnPropertyChanged(nameof(this.Progress));

                // Changes to ShowProgressBar are only announced once progress reaches 100.
                if(100 <= this.progress)
                {
                    this.OnPropertyChanged(nameof(this.ShowProgressBar));
                }
            }
        }
    }

    public bool ShowProgressBar => !(100 == this.Progress);

    public DelegateCommand OkCommand { get; }

    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            this.cts.Dispose();
        }
        
        base.Dispose(disposing);
    }
    
    private async void LoadData()
    {
        // Cancellation from OK ends the load quietly; rows already posted stay in Data.
        try
        {
            // Take(50) stops reading after fifty rows; renderAsText asks the provider for text
            // values.
            await foreach (var renderRow in this.dataProvider.GetRenderedRowsAsync(new Progress<string>(), this.cts.Token, true).Take(50))
            {
                if(this.IsWaitingForData)
                {
                    this.IsWaitingForData = false;
                }

                this.syncContext.Post((object o) => this.data.Add(renderRow), null);
            }

            // Also reached when there are no rows, so the waiting indicator clears for empty
            // results.
            this.IsWaitingForData = false;
            this.Progress = 100;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ReportProgress(int value)
    {
        this.Progress = value;
    }

    private void OnOk()
    {
        this.cts.Cancel();
    }
}
