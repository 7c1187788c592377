/*
 * Dialog that collects a login name, user name, password and role. It serves either for a new
 * account, with the role panel hidden unless ShowRoles is called, or for editing an existing Login
 * whose fields are prefilled. OnOK validates the input and sets DialogResult to true only when no
 * errors are found. Otherwise it rewrites the message area with the errors. Callers read the
 * entered values through the read-only properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Common;

namespace CIMS
{
  /// <summary>
  /// Interaction logic for SetupDialog.xaml
  /// </summary>
  public partial class SetupDialog : Window
  {
    public string Instructions
    {
      get
      {
        return this.m_message.Text;
      }
      set
      {
        this.m_message.Text = value;
      }
    }

    public string OwnerName
    {
      get
      {
        return this.m_owner_name.Text;
      }
    }

    public string Login
    {
      get
      {
        return this.m_owner_login.Text;
      }
    }

    public string Password
    {
      get
      {
        return this.m_owner_password.Password;
      }
    }

    public string Role
    {
      get
      {
        return GetSelectedRole();
      }
    }

    private bool m_need_password;

    public SetupDialog( string instructions )
    {
      InitializeComponent();
      this.Instructions = instructions;
      // Selecting the first role even while the panel is hidden means Role is not null for a new
      // account.
      this.m_role_combo.SelectedIndex = 0;
      this.m_role_panel.Visibility = Visibility.Collapsed;

      this.m_need_password = true;
    }

    public SetupDialog(Common.Login login, string instructions)
    {
      InitializeComponent();
      this.Instructions = instructions;
      this.m_role_combo.SelectedIndex = 0;
      this.m_role_panel.Visibility = Visibility.Visible;

      this.m_owner_login.Text = login.LoginName;
      this.m_owner_name.Text = login.Name;
      // role
      int index = -1;
      // Without a break, the last item whose Tag matches wins; if none matches, the first item
      // stays selected.
      for( int i = 0; i < m_role_combo.Items.Count; i++ )
      {
        if ( (m_role_combo.Items[i] as ComboBoxItem).Tag.ToString() == login.Role )
        {
          index = i;
        }
      }
      if ( index >= 0 )
      {
        this.m_role_combo.SelectedIndex = index;
      }
      
      // A password is demanded only when the existing login has an empty hash; otherwise a blank
      // password passes validation.
      this.m_need_password = login.PasswordHash.Length == 0;
    }

    public SetupDialog ShowRoles()
    {
      this.m_role_panel.Visibility = Visibility.Visible;
      return this;
    }

    private void OnOK( object sender, RoutedEventArgs e )
    {
      List<string> errors = new List<string>();
      if ( this.m_owner_login.Text.Length == 0 )
      {
        errors.Add( "The login name field is empty." );
      }

      if ( this.m_owner_name.Text.Length == 0)
      {
        errors.Add( "The user name field is empty." );
      }

      if ( m_need_password )
      {
        if ( this.m_owner_password.Password.Length == 0 )
        {
          errors.Add( "The password field is empty." );
        }

        if ( this.m_owner_password.Password != this.m_confirm_password.Password )
        {
          errors.Add( "The passwords do not match." );
        }
      }
      else
      {
        // A blank password is accepted here, but a typed one must still match its confirmation.
        if ( this.m_owner_password.Password.Length > 0 && this.m_owner_password.Password != this.m_confirm_password.Password )
        {
          errors.Add( "The passwords do not match." );
        }
      }

      if ( errors.Count > 0 )
      {
        // The errors replace the instructions and turn the text red and bold; the dialog stays
        // open for correction.
        this.m_message.Text = "Please correct the following errors:\r\n" + string.Join("\r\n", errors);
        this.m_message.Foreground = Brushes.Red;
        this.m_message.FontWeight = FontWeights.Bold;
      }  
      else
      {
        this.DialogResult = true;
      }
    }

    /// <summary>
    /// Returns the selected item's Tag rather than its displayed text, or null when nothing is
    /// selected.
    /// </summary>
    private string GetSelectedRole()
    {
      ComboBoxItem item = this.m_role_combo.SelectedItem as ComboBoxItem;
      if (item != null)
      {
        return item.Tag.ToString();
      }
      return null;
    }
  }
}
