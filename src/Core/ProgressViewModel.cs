/*
 * Holds the title and status text a progress window binds to, raising change notifications only
 * when a value really differs. It also owns the cancellation source whose token is handed to the
 * background work.
 */
using System.Threading;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core;

internal class ProgressViewModel : ViewModelBase
{
    private string title;

    private string text;

    private CancellationTokenSource cts;

    public ProgressViewModel()
    {
        cts = new CancellationTokenSource();
    }

    /// <summary>
    /// Once Dispose has nulled the source, this falls back to CancellationToken.None, so a late
    /// reader gets a token that never cancels.
    /// </summary>
    public CancellationToken Token => cts?.Token ?? CancellationToken.None;

    public string Title
    {
        get => title;
        set
        {
            if (title != value)
            {
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
    }

    public string Text
    {
        get => text;
        set
        {
            if (text != value)
            {
                text = value;
                OnPropertyChanged(nameof(Text));
            }
        }
    }

    public void Cancel()
    {
        cts?.Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            cts?.Dispose();
            // Nulling the source makes any later Cancel call do nothing rather than touch a
            // disposed source.
            cts = null;
        }
    }
}
