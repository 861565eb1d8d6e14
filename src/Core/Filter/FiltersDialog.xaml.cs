/*
 * Window code-behind that uses a FiltersViewModel as its DataContext and, when the view model asks
 * to close, closes with DialogResult true.
 */
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Core.Filter
{
    public partial class FiltersDialog : RadWindow
    {
        public FiltersDialog()
        {
            InitializeComponent();

            var viewModel = new FiltersViewModel();
            DataContext = viewModel;
            viewModel.CloseRequested += (s, e) => CloseRequested();
        }

        private void CloseRequested()
        {
            DialogResult = true;
            Close();
        }
    }
}
