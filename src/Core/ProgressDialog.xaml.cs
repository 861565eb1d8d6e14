/*
 * Telerik progress window that starts with a fresh ProgressViewModel as its data context, which
 * WindowFactory.ShowProgress casts back and drives.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core;

public partial class ProgressDialog : RadWindow
{
    public ProgressDialog()
    {
        InitializeComponent();

        DataContext = new ProgressViewModel();
    }
}
