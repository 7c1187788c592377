/*
 * Asks for a login and password, checks them through the owning MainWindow, and exposes the
 * matched Login in UserLogin. A failed try clears both fields and shows the attempt count, and the
 * dialog gives up after the fifth failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Common;

namespace CIMS
{
    /// <summary>
    /// Interaction logic for LoginDialog.xaml
    /// </summary>
    public partial class LoginDialog : Window
    {
        private int m_attempts = 0;
        private MainWindow m_owner;

        public Login     UserLogin { get; private set; }

        public LoginDialog(MainWindow owner)
        {
            InitializeComponent();
            m_owner = owner;
            m_owner_login.Focus();

            m_csp_logo_image.Source = new BitmapImage(new Uri("/Assets/CSP_logo2.png", UriKind.Relative));
            m_mirevio_logo_image.Source = new BitmapImage(new Uri("/Assets/MIREVIO_color_HighResolutionSmall.png", UriKind.Relative));
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // The password is encoded with SHAHelper.Encode before the lookup, so FindLogin
            // compares against encoded values. A null result means no match.
            string encoded_password = SHAHelper.Encode(m_owner_password.Password);
            UserLogin = m_owner.FindLogin(m_owner_login.Text, encoded_password);
            if (UserLogin != null)
                this.DialogResult = true;
            else
            {
                m_attempts++;
                // The counter is raised before this check, so the fifth failure makes it 5 and
                // closes the dialog with false instead of showing "5 of 5".
                if (m_attempts > 4)
                    this.DialogResult = false;
                else
                {
                    m_owner_login.Clear();
                    m_owner_password.Clear();
                    m_message.Text = String.Format("That login was not recognized.\r\nPlease try again ({0} of 5 attempts).", m_attempts);
                    m_message.Foreground = Brushes.Red;
                    m_message.FontWeight = FontWeights.Bold;

                    m_owner_login.Focus();
                }
            }
        }
    }
}
