/*
 * A WPF window for viewing or editing one inventory item, where the caller's item is changed in
 * place only when the user saves. The constructor copies the item's fields into the controls and
 * starts a separate working item, m_cas_item, from it. Edits to the CAS number go only into that
 * working item. OnCASTextChanged recomputes the working item's flags and raises PropertyChanged so
 * the CAS-related properties are re-read. OnSaveChanges validates every field, rejects a barcode
 * already used by another item, and then writes all values back and sets DialogResult. When
 * can_modify is false, the same window is shown read-only with an OK button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Common;

namespace CIMS
{
  public partial class InventoryDialog : Window, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Copies the event to a local first, so a handler removed between the null check and the call
    /// cannot lead to invoking null.
    /// </summary>
    protected void OnPropertyChanged(string name)
    {
      Trace.WriteLine(string.Format("OnPropertyChanged {0}", name));
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }

    /// <summary>
    /// Each of these returns the field holding the reference passed to the constructor or taken
    /// from ComboBoxValue, so changes to those collections show in the dialog.
    /// </summary>
    public ObservableCollection<Owner> Owners { get { return m_owners; } }
    public ObservableCollection<StorageLocation> StorageLocations { get { return m_storage_locations; } }
    public ObservableCollection<StorageGroup> StorageGroups { get { return m_storage_groups; } }
    public ObservableCollection<ComboBoxValue> InventoryUnits { get { return m_inventory_units; } }
    public ObservableCollection<ComboBoxValue> InventoryStates { get { return m_inventory_states; } }

    public InventoryDialog(InventoryItem item,
                           ObservableCollection<Owner> owners,
                           ObservableCollection<StorageLocation> locations,
                           ObservableCollection<StorageGroup> groups,
                           CIMSDB db, WindowPosition position, bool can_modify)
    {
      m_db = db;
      m_can_modify = can_modify;
      m_inventory_item = item;
      // The working item starts from the item, so CAS edits have something to compare against
      // while the real item stays unchanged until save.
      m_cas_item.InitializeFrom(item);
      m_owners = owners;
      m_storage_locations = locations;
      m_storage_groups = groups;
      m_window_position = position;
      m_inventory_units = ComboBoxValue.Units;
      // The matching unit and state are looked up here but applied only after InitializeComponent,
      // because the combo boxes do not exist before that call.
      var selected_unit = ComboBoxValue.FindUnit(m_inventory_item.Units);
      m_inventory_states = ComboBoxValue.States;
      var selected_state = ComboBoxValue.FindState(m_inventory_item.State);
      // Creates the named controls; every m_... control assignment below depends on this call
      // having run.
      InitializeComponent();
      m_units_combo.SelectedItem = selected_unit;
      m_states_combo.SelectedItem = selected_state;
      m_barcode.Text = m_inventory_item.Barcode;
      m_chemical_name.Text = (m_inventory_item.ChemicalName == null) ? "" : m_inventory_item.ChemicalName;
      m_date_in.Text = (m_inventory_item.DateIn == null) ? "" : m_inventory_item.DateIn;
      m_expiry.Text = (m_inventory_item.ExpirationDate == null) ? "" : m_inventory_item.ExpirationDate;
      // The remaining amount is shown with two decimals, e.g. 2.5 becomes "2.50", while container
      // size uses the default format.
      m_amount_remaining.Text = (m_inventory_item.RemainingQuantity.HasValue) ? string.Format("{0:0.00}", m_inventory_item.RemainingQuantity.Value) : "";
      m_container_size.Text = (m_inventory_item.ContainerSize.HasValue) ? string.Format("{0}", m_inventory_item.ContainerSize.Value) : "";
      m_notes.Text = (m_inventory_item.Notes == null) ? "" : m_inventory_item.Notes;
      // IDs of zero or less mean "none", so the combo is left with no selection rather than
      // looking for a value that cannot match.
      if (item.OwnerID > 0)
      {
        m_owner_combo.SelectedValue = item.OwnerID;
      }
      if (item.LocationID > 0)
      {
        m_location_combo.SelectedValue = item.LocationID;
      }
      if (item.StorageGroupID > 0)
      {
        m_group_combo.SelectedValue = item.StorageGroupID;
      }
      // Flags are stored as characters; IsChecked treats 'x' or 'X' as set and anything else,
      // including a space, as clear.
      m_other_security.IsChecked = IsChecked(m_inventory_item.OtherSecurity);
      m_health_hazard.IsChecked = IsChecked(m_inventory_item.HealthHazard);
      m_irritant.IsChecked = IsChecked(m_inventory_item.Irritant);
      m_accute_toxicity.IsChecked = IsChecked(m_inventory_item.AcuteToxicity);
      m_corrosive.IsChecked = IsChecked(m_inventory_item.Corrosive);
      m_explosive.IsChecked = IsChecked(m_inventory_item.Explosive);
      m_flammable.IsChecked = IsChecked(m_inventory_item.Flamable);
      m_oxidizer.IsChecked = IsChecked(m_inventory_item.Oxidizer);
      m_compressed_gas.IsChecked = IsChecked(m_inventory_item.CompressedGas);
      m_other_physical_hazard.IsChecked = IsChecked(m_inventory_item.OtherHazard);
      m_current_barcode = (m_inventory_item.Barcode == null) ? "" : m_inventory_item.Barcode;
      if (!can_modify)
      {
        // No modifying allowed!
        m_save_changes_button.Visibility = Visibility.Hidden;
        m_units_combo.IsEnabled = false;
        m_states_combo.IsEnabled = false;
        m_cancel_button.Content = "OK";
        Title = "Inventory Item";
        m_message.Text = "Inventory item settings.";
      }
      // Text fields are made read-only rather than disabled, while the combo boxes and check boxes
      // below are disabled.
      m_barcode.IsReadOnly = !can_modify;
      m_amount_remaining.IsReadOnly = !can_modify;
      m_cas_number.IsReadOnly = !can_modify;
      m_chemical_name.IsReadOnly = !can_modify;
      m_container_size.IsReadOnly = !can_modify;
      m_date_in.IsReadOnly = !can_modify;
      m_expiry.IsReadOnly = !can_modify;
      m_notes.IsReadOnly = !can_modify;
      m_states_combo.IsReadOnly = !can_modify;
      m_units_combo.IsReadOnly = !can_modify;
      m_group_combo.IsEnabled = can_modify;
      m_location_combo.IsEnabled = can_modify;
      m_owner_combo.IsEnabled = can_modify;
      m_accute_toxicity.IsEnabled = can_modify;
      m_compressed_gas.IsEnabled = can_modify;
      m_corrosive.IsEnabled = can_modify;
      m_cwc.IsEnabled = can_modify;
      m_explosive.IsEnabled = can_modify;
      m_flammable.IsEnabled = can_modify;
      m_health_hazard.IsEnabled = can_modify;
      m_irritant.IsEnabled = can_modify;
      m_other_physical_hazard.IsEnabled = can_modify;
      m_other_security.IsEnabled = can_modify;
      m_oxidizer.IsEnabled = can_modify;
    }

    // Properties
    public string CASNumber
    {
      get
      {
        return m_cas_item.CASNumber;
      }

      set
      {
        m_cas_item.CASNumber = value;
      }
    }

    /// <summary>
    /// Reports the CWC flag computed from the CAS number. The setter does nothing, so a binding
    /// cannot change it.
    /// </summary>
    public string CWCValue
    {
      get
      {
        return m_cas_item.CWC.ToString();
      }

      set
      {
        // Ignored
      }
    }

    public bool IsTheftChecked
    {
      get
      {
        return IsChecked(m_cas_item.Theft);
      }

      // Uses the same 'x' or space encoding as GetFlag. The value goes into the working item and
      // reaches the real item only on save.
      set
      {
        m_cas_item.Theft = (value ? 'x' : ' ');
      }
    }

    public bool IsCarcinogenChecked
    {
      get
      {
        return IsChecked(m_cas_item.Carcinogen);
      }

      set
      {
        m_cas_item.Carcinogen = (value ? 'x' : ' ');
      }
    }


    private bool IsChecked(char val)
    {
      return (val == 'x' || val == 'X');
    }

    /// <summary>
    /// Returns null for empty or unparseable text, which turns a blank field into "no value". It
    /// parses with the current culture, the same as IsValidNumber, so text that passed validation
    /// parses here too.
    /// </summary>
    private double? ParseDouble(TextBox widget)
    {
      double result = 0.0;
      if (double.TryParse(widget.Text, out result))
      {
        return result;
      }
      return null;
    }

    private char GetFlag(CheckBox checkbox)
    {
      return ((checkbox.IsChecked == true) ? 'x' : ' ');
    }

    /// <summary>
    /// Checks run in a fixed order: barcode format first, shown in a message box; then the required
    /// fields and formats, gathered into one message; then the duplicate-barcode lookup. The item
    /// is written only after all of them pass, so a rejected save leaves it untouched.
    /// </summary>
    private void OnSaveChanges(object sender, RoutedEventArgs e)
    {
      if (m_can_modify)
      {
        string new_barcode = m_barcode.Text.Trim();
        string valid_error = null;
        if (!CIMSDB.IsBarcodeValid(new_barcode, ref valid_error))
        {
          MessageBox.Show(valid_error, "Barcode Error", MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }
        string chem_name = m_chemical_name.Text.Trim();
        int loc_id = 0;
        if (m_location_combo.SelectedIndex >= 0)
        {
          loc_id = Convert.ToInt32(m_location_combo.SelectedValue);
        }
        // The trimmed text is written back into the boxes, so the user sees what will be saved and
        // ParseDouble later reads the trimmed values.
        m_date_in.Text = m_date_in.Text.Trim();
        m_expiry.Text = m_expiry.Text.Trim();
        m_container_size.Text = m_container_size.Text.Trim();
        m_amount_remaining.Text = m_amount_remaining.Text.Trim();
        List<string> error_messages = new List<string>();
        if (new_barcode.Length == 0)
        {
          error_messages.Add("Please supply a value for Barcode.");
        }
        if (chem_name.Length == 0)
        {
          error_messages.Add("Please supply the name of the chemical.");
        }
        // loc_id stays 0 when no location is selected, and also if the selected value converts to
        // 0; either case is treated as missing.
        if (loc_id == 0)
        {
          error_messages.Add("Please select a location.");
        }
        // The return values are ignored; failures are recorded only by appending to
        // error_messages.
        IsValidNumber("Container Size", m_container_size.Text, error_messages);
        IsValidNumber("Amount Remaining", m_amount_remaining.Text, error_messages);
        IsValidDate("Date In", m_date_in.Text, error_messages);
        IsValidDate("Expiration Date", m_expiry.Text, error_messages);
        // All errors are shown together in red bold in the message area, and the dialog stays open
        // for correction.
        if (error_messages.Count > 0)
        {
          m_message.Text = string.Join("\r\n", error_messages);
          m_message.Foreground = System.Windows.Media.Brushes.Red;
          m_message.FontWeight = FontWeights.Bold;
          return;
        }

        // A barcode match is allowed only when it is the item being edited. Editing item 12 and
        // finding item 12 passes. Finding item 7, or any match while adding a new item with ID 0,
        // is rejected.
        InventoryItem found = m_db.FindByBarcode(new_barcode);
        if (found != null)
        {
          // Prompt them.
          if (m_inventory_item.InventoryID == 0 || m_inventory_item.InventoryID != found.InventoryID)
          {
            string msg = string.Format("Barcode \"{0}\" is already assigned to another item", new_barcode);
            if (!string.IsNullOrWhiteSpace(found.Location))
            {
              msg += " at location " + found.Location + ".";
            }
            MessageBox.Show(msg, "Duplicate Barcode", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
          }
        }
        // The barcode is saved trimmed, while notes are saved exactly as typed.
        m_inventory_item.Barcode = new_barcode;
        m_inventory_item.ChemicalName = chem_name;
        m_inventory_item.DateIn = m_date_in.Text;
        m_inventory_item.ExpirationDate = m_expiry.Text;
        // A blank amount or size becomes null here rather than zero.
        m_inventory_item.RemainingQuantity = ParseDouble(m_amount_remaining);
        m_inventory_item.ContainerSize = ParseDouble(m_container_size);
        // Units, state, owner and group are overwritten only when a selection exists; otherwise
        // the item keeps its earlier value.
        ComboBoxValue cbv = m_units_combo.SelectedItem as ComboBoxValue;
        if (cbv != null)
        {
          m_inventory_item.Units = cbv.ShortName;
        }
        cbv = m_states_combo.SelectedItem as ComboBoxValue;
        if (cbv != null)
        {
          m_inventory_item.State = cbv.ShortName;
        }
        m_inventory_item.Notes = m_notes.Text;
        if (m_owner_combo.SelectedIndex >= 0)
        {
          m_inventory_item.OwnerID = Convert.ToInt32(m_owner_combo.SelectedValue);
        }
        if (m_location_combo.SelectedIndex >= 0)
        {
          m_inventory_item.LocationID = Convert.ToInt32(m_location_combo.SelectedValue);
        }
        if (m_group_combo.SelectedIndex >= 0)
        {
          m_inventory_item.StorageGroupID = Convert.ToInt32(m_group_combo.SelectedValue);
        }
        m_inventory_item.OtherSecurity = GetFlag(m_other_security);
        m_inventory_item.HealthHazard = GetFlag(m_health_hazard);
        m_inventory_item.Irritant = GetFlag(m_irritant);
        m_inventory_item.AcuteToxicity = GetFlag(m_accute_toxicity);
        m_inventory_item.Corrosive = GetFlag(m_corrosive);
        m_inventory_item.Explosive = GetFlag(m_explosive);
        m_inventory_item.Flamable = GetFlag(m_flammable);
        m_inventory_item.Oxidizer = GetFlag(m_oxidizer);
        m_inventory_item.CompressedGas = GetFlag(m_compressed_gas);
        m_inventory_item.OtherHazard = GetFlag(m_other_physical_hazard);
        // The CAS number and its derived flags are copied from the working item now, which is why
        // cancelling discards CAS edits.
        m_inventory_item.CASNumber = m_cas_item.CASNumber;
        m_inventory_item.CWC = m_cas_item.CWC;
        m_inventory_item.Theft = m_cas_item.Theft;
        m_inventory_item.Carcinogen = m_cas_item.Carcinogen;
        // Called last, after every flag on the item has been assigned.
        m_inventory_item.RebuildFlagString();

        // Setting DialogResult closes the dialog and reports success to the caller of ShowDialog.
        DialogResult = true;
      }
      else
      {
        // No modifying allowed!
        DialogResult = false;
      }
    }

    private void OnCASTextChanged(object sender, TextChangedEventArgs e)
    {
      // The CAS number goes into the dialog's copy on every keystroke. OnSaveChanges copies it
      // and its flags into the item, so a cancelled edit leaves the item as it was.
      m_cas_item.CASNumber = m_cas_number.Text.Trim();
      m_cas_item.UpdateFlagValues();
      Trace.WriteLine(string.Format("CAS={0} CWC={1}  Theft={2}  Carcinogen={3}",
                                    m_cas_item.CASNumber,
                                    m_cas_item.CWC,
                                    m_cas_item.Theft,
                                    m_cas_item.Carcinogen));
      // An empty property name signals that every property changed, so CASNumber, CWCValue,
      // IsTheftChecked and IsCarcinogenChecked are all re-read after one keystroke.
      OnPropertyChanged(string.Empty);

    }
    /// <summary>
    /// A saved position is applied only if it has a positive width and height; otherwise the window
    /// keeps its default placement.
    /// </summary>
    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
      if ((m_window_position != null) && (m_window_position.WindowWidth > 0.0) &&
          (m_window_position.WindowHeight > 0.0))
      {
        m_window_position.PositionWindow(this);
      }
    }
    /// <summary>
    /// The position is saved however the window closes, whether by Save, Cancel or the close box.
    /// </summary>
    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      if (m_window_position != null)
      {
        m_window_position.UpdateFrom(this);
      }
    }

    /// <summary>
    /// An empty value is accepted, because these fields are optional. Text such as "abc" adds a
    /// message naming the field.
    /// </summary>
    private static bool IsValidNumber(string name, string value, List<string> error_messages)
    {
      if (string.IsNullOrEmpty(value))
      {
        return true;
      }
      double dbl_value = 0.0;
      if (double.TryParse(value, out dbl_value))
      {
        return true;
      }
      error_messages.Add(string.Format("\"{0}\" in field {1} is not a valid number.", value, name));
      return false;
    }

    /// <summary>
    /// An empty value is accepted. A date that parses in the current culture is stored exactly as
    /// typed, not normalised.
    /// </summary>
    private static bool IsValidDate(string name, string value, List<string> error_messages)
    {
      if (string.IsNullOrEmpty(value))
      {
        return true;
      }
      DateTime dateValue;
      if (DateTime.TryParse(value, out dateValue))
      {
        return true;
      }
      error_messages.Add(string.Format("Field {0} contains an invalid date, \"{1}\"", name, value));
      return false;
    }

    /// <summary>
    /// The caller's item, changed in place by OnSaveChanges.
    /// </summary>
    private InventoryItem m_inventory_item;
    // The CAS number being edited and the flags it gives, kept apart from the item until saved.
    private InventoryItem m_cas_item = new InventoryItem();
    private ObservableCollection<Owner> m_owners;
    private ObservableCollection<StorageLocation> m_storage_locations;
    private ObservableCollection<StorageGroup> m_storage_groups;
    private ObservableCollection<ComboBoxValue> m_inventory_units;
    private ObservableCollection<ComboBoxValue> m_inventory_states;
    private bool m_can_modify;
    private string m_current_barcode;
    private CIMSDB m_db;
    private WindowPosition m_window_position;
    private System.Windows.Media.Brush m_red_brush = System.Windows.Media.Brushes.Red;
    private System.Windows.Media.Brush m_black_brush = System.Windows.Media.Brushes.Black;
    private System.Windows.Media.Brush m_gray_brush = System.Windows.Media.Brushes.LightGray;
    private System.Windows.Media.Brush m_white_brush = System.Windows.Media.Brushes.White;
  }
}
