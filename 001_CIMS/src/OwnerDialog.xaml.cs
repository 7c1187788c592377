/*
 * Prompts for an owner name. OK sets DialogResult true, and OwnerName returns the textbox text
 * with surrounding whitespace trimmed, which may be empty.
 */
using System;
using System.Windows;

namespace CIMS
{
    /// <summary>
    /// Interaction logic for OwnerDialog.xaml
    /// </summary>
    public partial class OwnerDialog : Window
    {
        public string  OwnerName
        {
            get { return m_name_textbox.Text.Trim(); }
        }

        public OwnerDialog()
        {
            InitializeComponent();
            m_name_textbox.Focus();
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
