// A stand-in for Gat.Controls.OpenDialogViewModel, a WPF library that no registry serves: the
// members CIMS calls, with the choice made in the Windows Forms folder or file dialog.
using System.Windows.Forms;

namespace Gat.Controls
{
    public class OpenDialogViewModel
    {
        /// <summary>
        /// True to choose a folder rather than a file
        /// </summary>
        public bool IsDirectoryChooser { get; set; }

        /// <summary>
        /// Where the dialog starts, and after Show what the user chose
        /// </summary>
        public string SelectedFilePath { get; set; }

        public string Caption { get; set; }

        /// <summary>
        /// Lets the user choose
        /// </summary>
        /// <returns>true with SelectedFilePath set, or false when the user cancelled</returns>
        public bool? Show()
        {
            if (this.IsDirectoryChooser)
            {
                using (var dialog = new FolderBrowserDialog { Description = this.Caption, SelectedPath = this.SelectedFilePath })
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return false;
                    }
                    this.SelectedFilePath = dialog.SelectedPath;
                    return true;
                }
            }
            using (var dialog = new OpenFileDialog { Title = this.Caption, FileName = this.SelectedFilePath })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                this.SelectedFilePath = dialog.FileName;
                return true;
            }
        }
    }
}
