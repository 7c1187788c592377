/*
 * Lets the user pick one backup from a list the caller supplies. Restore with a row selected
 * records that item and closes the window with a true result; with nothing selected, the click
 * does nothing.
 */
namespace CIMS
{
	using System.Collections.ObjectModel;
	using System.Windows;
	using System.Windows.Controls;

	public partial class DBRestoreDialog : Window
	{
		public ObservableCollection<BackupFile> BackupFiles
		{
			get
			{
				return m_backup_files;
			}
		}

		public BackupFile SelectedBackupFile
		{
			get;
			private set;
		}

		private ObservableCollection<BackupFile> m_backup_files = new ObservableCollection<BackupFile>();

		public DBRestoreDialog(ObservableCollection<BackupFile> backup_files)
		{
			// Replaces the empty default collection with the caller's instance, so the list holds
			// the caller's own items.
			m_backup_files = backup_files;

			InitializeComponent();
		}

		private void OnRestore(object sender, RoutedEventArgs e)
		{
			if (m_list_view.SelectedItem != null)
			{
				this.SelectedBackupFile = m_list_view.SelectedItem as BackupFile;
				this.DialogResult = true;
			}
		}
	}
}
