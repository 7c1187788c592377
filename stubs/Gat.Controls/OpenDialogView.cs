// A stand-in for Gat.Controls.OpenDialogView, a WPF library that no registry serves: the view
// only carries its view model, which does the choosing.
using System.Windows.Controls;

namespace Gat.Controls
{
    public class OpenDialogView : UserControl
    {
        public OpenDialogView()
        {
            this.DataContext = new OpenDialogViewModel();
        }
    }
}
