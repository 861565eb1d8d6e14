using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core;

/// <summary>
/// Interaction logic for AboutDialog.xaml
/// </summary>
public partial class AboutDialog : RadWindow
{
    /// <summary>
    /// Window layout and bindings come from AboutDialog.xaml through InitializeComponent.
    /// </summary>
    public AboutDialog()
    {
        InitializeComponent();
    }
}
