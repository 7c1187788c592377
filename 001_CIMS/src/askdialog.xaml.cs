/*
 * A modal prompt window. The constructor sets the title, the prompt and an optional starting
 * answer, and OK closes it with a true result only when the trimmed answer is not blank.
 */
namespace CIMS
{
	using System;
	using System.Windows;
	using System.Windows.Controls;

	public partial class AskDialog : Window
	{
		/// <summary>
		/// Trimmed, so leading and trailing spaces never reach the caller, and an answer of only
		/// spaces counts as empty in OnOK.
		/// </summary>
		public string Response
		{
			get
			{
				return m_answer_textbox.Text.Trim();
			}
		}

		public AskDialog(string title, string prompt, string default_value = null)
		{
			InitializeComponent();

			this.Title = title;
			m_prompt_label.Content = prompt;

			if (default_value != null)
			{
				m_answer_textbox.Text = default_value;
			}

			m_answer_textbox.Focus();
		}

		private void OnOK(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(this.Response))
			{
				MessageBox.Show("Please enter a value.", this.Title);
				return;
			}

			this.DialogResult = true;
		}
	}
}
