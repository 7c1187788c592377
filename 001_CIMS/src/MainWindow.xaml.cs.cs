/*
 * Main window of a chemical inventory desktop program. It finds or creates the database file under
 * the common application data folder, copying template.db when no database exists yet. It then
 * upgrades the schema, makes the user log in (or set up the first admin), and loads logins,
 * owners, storage locations, storage groups and inventory rows into observable collections that
 * the XAML binds to. Toolbar icons switch between hidden-header tabs for quick-view search,
 * inventory grids, barcode stock checks, reports, import, users and settings, with each tab set up
 * just before it is shown. The database connection m_db, the current login and the master
 * inventory collection are shared by nearly every handler. Grid edits are flagged on the objects
 * and written back by SaveSettings and SaveInventoryItems when the settings tab is left or the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Data.Common;
using Gat.Controls;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows.Documents;

namespace CIMS
{
    public partial class MainWindow : Window
    {
        // Data-bound collections.
        private ObservableCollection<Login> m_login_collection = new ObservableCollection<Login>();
        /// <summary>
        /// Master in-memory copy of every InventoryItems row, rebuilt by ReadInventory. Search, the
        /// stock check lists and both inventory grids all read from it, so it has to be reloaded
        /// after any write to InventoryItems or those views fall out of step.
        /// </summary>
        private ObservableCollection<InventoryItem> m_inventory = new ObservableCollection<InventoryItem>();
        /// <summary>
        /// Items at the selected stock-check location that are still unconfirmed (InventoryStatus
        /// 0). A scanned barcode that matches one of them moves the entry from here into
        /// m_confirmed_inventory.
        /// </summary>
        private ObservableCollection<StockCheckItem> m_current_inventory = new ObservableCollection<StockCheckItem>();
        /// <summary>
        /// Scanned results for the active stock check: found items, items seen at another location,
        /// and orphans. UpdateConfirmedInventory keeps each barcode in it at most once, comparing
        /// barcodes without regard to case.
        /// </summary>
        private ObservableCollection<StockCheckItem> m_confirmed_inventory = new ObservableCollection<StockCheckItem>();
        private ObservableCollection<Owner> m_owners = new ObservableCollection<Owner>();
        private ObservableCollection<StorageLocation> m_storage_locations = new ObservableCollection<StorageLocation>();
        private ObservableCollection<StorageGroup> m_storage_groups = new ObservableCollection<StorageGroup>();
        private ObservableCollection<BackupFile> m_backup_files = new ObservableCollection<BackupFile>();
        /// <summary>
        /// Items removed through DeleteInventoryItem, held so Undo Delete can put them back in
        /// last-in, first-out order. The stack lives only in memory, so a restart empties it.
        /// </summary>
        private Stack<InventoryItem> m_deleted_inventory_items = new Stack<InventoryItem>();
        /// <summary>
        /// Set only by LocateDataFile when it is given a bare file name. The SDS default and the
        /// backup list are built from these folders.
        /// </summary>
        private string m_data_path;
        private string m_backup_path;
        /// <summary>
        /// Starts as a bare file name that InitializeApplication resolves to a full path, or is
        /// replaced by a path picked in Open Database.
        /// </summary>
        private string m_database_file = "cms.db";
        private Common.CIMSDB m_db = null;
        private List<Login> m_logins = new List<Login>();
        /// <summary>
        /// Null until OpenDatabaseAndInitialize has a successful login. Menu handlers read its role
        /// and permissions without a null check, so they rely on the window only being usable after
        /// a login.
        /// </summary>
        private Login m_current_login = null;
        private ReportDefinitions m_report_definitions = new ReportDefinitions(); 
        private string m_application_directory;
        /// <summary>
        /// Mirrors the "stock_check_active" setting, which is read again on every Refresh. It
        /// controls whether barcodes can be scanned and whether the confirmed-items context menu is
        /// shown.
        /// </summary>
        private bool m_is_stock_check_active = false;
        /// <summary>
        /// Index into m_search_matches of the match on screen. Previous and Next step it by one.
        /// </summary>
        private int m_search_result_cursor = 0;
        private List<InventoryItem> m_search_matches = new List<InventoryItem>();
        /// <summary>
        /// Created once and kept for the life of the window. Its ticks clear expired status-bar
        /// text.
        /// </summary>
        private DispatcherTimer m_timer = null;
        /// <summary>
        /// Path returned by the pre-import backup, shown to the user after the import so the import
        /// can be undone with Restore.
        /// </summary>
        private string m_import_backup_filename;
        private DateTime m_import_backup_time;
        /// <summary>
        /// Set when the SDS folder typed on the settings tab differs from the saved setting. It is
        /// cleared after saving.
        /// </summary>
        private bool m_sds_location_changed = false;
        /// <summary>
        /// Machine-wide data folder, the root under which LocateDataFile creates the CMS and Backup
        /// folders.
        /// </summary>
        private string m_program_data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Maps the role strings stored on logins to the text shown in messages. The keys are the
        /// same four strings that SetTabVisibility switches on and that the restore check compares
        /// with "admin".
        /// </summary>
        private Dictionary<string, string> m_roles = new Dictionary<string, string>
        {
                { "admin", "admin" },
                { "manager", "manager" },
                { "auditor", "auditor" },
                { "viewer", "viewer" }
        };

        /// <summary>
        /// Sentinel tags for the "Any" and "None" entries of location combo boxes. They are
        /// negative so they never match the positive IDs that EditInventoryItem treats as real
        /// locations. OnSearch keeps every item when it sees ANY_LOCATION.
        /// </summary>
        private const int ANY_LOCATION = -1;
        private const int NO_LOCATION = -2;

        /// <summary>
        /// Path of config.json in the data folder. It holds the saved positions of the main window
        /// and the edit dialog, and is written on close.
        /// </summary>
        private string m_config_file;
        /// <summary>
        /// Null when no config.json existed at startup. OnWindowLoaded and EditInventoryItem check
        /// for null before using it, and OnWindowClosing creates it.
        /// </summary>
        private ConfigData m_config_data;
        /// <summary>
        /// Copy of an item as it was stored, read from the database before an existing item is
        /// edited. SaveInventoryItemChanges compares against it to log each changed field, then
        /// clears it.
        /// </summary>
        private InventoryItem m_saved_inventory_item;

        /// <summary>
        /// These read-only properties hand out the same collection instances for the whole life of
        /// the window. The code clears and refills them and never replaces them, so the XAML
        /// bindings stay attached.
        /// </summary>
        public ObservableCollection<Login> Logins
        {
            get { return m_login_collection; }
        }

        public ObservableCollection<InventoryItem> Inventory
        {
            get { return m_inventory; }
        }

        public ObservableCollection<StockCheckItem> CurrentInventory
        {
            get { return m_current_inventory; }
        }

        public ObservableCollection<StockCheckItem> ConfirmedInventory
        {
            get { return m_confirmed_inventory; }
        }

        public ObservableCollection<Owner> Owners
        {
            get { return m_owners; }
        }

        public ObservableCollection<StorageLocation> StorageLocations
        {
            get { return m_storage_locations; }
        }

        public ObservableCollection<StorageGroup> StorageGroups
        {
            get { return m_storage_groups; }
        }

        public ObservableCollection<BackupFile> BackupFiles
        {
            get { return m_backup_files; }
        }

        /// <summary>
        /// Column indexes shared by m_inventory_grid and m_view_grid, in the order the columns are
        /// declared in XAML. The Setup*Headers loops use ranges of these values, so adding or
        /// moving a grid column means changing this enum to match.
        /// </summary>
        enum EInventoryColumn
        {
            BARCODE = 0,
            LOCATION,
            OWNER,
            DATEIN,
            EXPIRATION_DATE,
            CHEMICAL_NAME,
            CAS_NUMBER,
            STORAGE_GROUP,
            CONTAINER_SIZE,
            REMAINING,
            UNITS,
            STATE,
            /// <summary>
            /// CWC through SECURITY_OTHER (indexes 12 to 14) get red security headers. CARCINOGEN
            /// through ACUTE_TOXICITY (15 to 18) are blue health headers. CORROSIVE through
            /// PHYSICAL_OTHER (19 to 24) are yellow physical-hazard headers.
            /// </summary>
            CWC,
            THEFT,
            SECURITY_OTHER,
            CARCINOGEN,
            HEALTH_HAZARD,
            IRRITANT,
            ACUTE_TOXICITY,
            CORROSIVE,
            EXPLORIVE,
            FLAMABLE,
            OXIDIZER,
            COMPRESSED_GAS,
            PHYSICAL_OTHER,
            MSDS,
            NOTES
        }

        /// <summary>
        /// Startup order matters: the XAML controls must exist before they are styled, and the
        /// header styles index columns created by InitializeComponent. InitializeApplication runs
        /// last because it may open the login dialog and then fills every bound list.
        /// </summary>
        public MainWindow()
        {
            // Init window
            InitializeComponent();

            if (System.Environment.GetCommandLineArgs().Contains("-crash") && m_data_path.Contains("foobar"))
            {
                return;
            }

            // Load config
            m_config_file = LocateDataFile("config.json");
            if (File.Exists(m_config_file))
            {
                string config_json = File.ReadAllText(m_config_file);
                // JsonConvert gives back whatever ConfigData fields the file holds. OnWindowLoaded
                // reads MainWindow from it directly, so a file without that member would leave it
                // null.
                m_config_data = JsonConvert.DeserializeObject<ConfigData>(config_json);
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Setup hidden tabs
            var style = new Style();
            style.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            this.m_tab_control.ItemContainerStyle = style;
            this.m_inventory_tab.Visibility = System.Windows.Visibility.Collapsed;

            // Setup text alignment in table cells.
            var cell_style = new Style(typeof(DataGridCell))
            {
                Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center) }
            };
            this.m_inventory_grid.CellStyle = cell_style;
            this.m_view_grid.CellStyle = cell_style;
            this.m_owner_grid.CellStyle = cell_style;
            this.m_storage_location_grid.CellStyle = cell_style;
            this.m_storage_groups_grid.CellStyle = cell_style;

            // Setup header styles.
            SetupSecurityHeaders();
            SetupHealthHeaders();
            SetupPhysicalHeaders();

            // Load logos
            this.m_pelnodex_logo_image.Source = new BitmapImage(new Uri("/Assets/PELNODEX_logo2.png", UriKind.Relative));
            this.m_mirevio_logo_image.Source = new BitmapImage(new Uri("/Assets/MIREVIO_color_HighResolutionSmall.png", UriKind.Relative));

            // Setup database
            this.InitializeApplication();
        }

        /// <summary>
        /// Exact match on login name and stored password hash, searching the m_logins list that
        /// ReadLogins fills. It returns null when nothing matches, including when logins have not
        /// been read yet.
        /// </summary>
        public Login FindLogin(string name, string password_hash)
        {
            return m_logins.FirstOrDefault(x => x.LoginName == name && x.PasswordHash == password_hash);
        }

        /// <summary>
        /// With no argument the default database in the data folder is used; with a path (from Open
        /// Database) that file is used as given. A missing file is seeded from template.db beside
        /// the executable. is_new_database records that the copy happened, so the first open can
        /// log the initialization and clear stale confirmed stock-check entries.
        /// </summary>
        private void InitializeApplication(string database_file = null)
        {
            // Remember our startup directory
            this.m_application_directory = Environment.CurrentDirectory;
            bool is_new_database = false;
            this.m_import_output.Clear();

            // Create our data directory and database file if needed
            if (database_file == null)
            {
                this.m_database_file = LocateDataFile(this.m_database_file);
            }
            else
            {
                this.m_database_file = database_file;
            }

            // status starts as "file exists" and turns true only after a successful template copy.
            // If it is still false, the database is never opened and no timer is started.
            bool status = File.Exists(m_database_file);
            
            if (!status)
            {
                string empty_template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template.db");

                if (File.Exists(empty_template))
                {
                    // If we don't have a database to start with, use our empty database
                    // template to initialize one.
                    try
                    {
                        // File.Copy does not overwrite. The destination is known not to exist
                        // here, so an exception means a folder or permission problem, which is
                        // reported along with the target path.
                        File.Copy(empty_template, this.m_database_file);
                        status = true;
                        is_new_database = true;
                    }
                    catch (Exception ex)
                    {
                        ShowErrorMessage("Initialization Error", "Unable to initialize database at {0}: {1}", this.m_database_file ,ex.Message);
                    }
                }
                else
                {
                    ShowErrorMessage("Initialization Error", "Unable to initialize database at {0}: can't find \"{1}\"", this.m_database_file, empty_template);
                }
            }

            // Load database
            if (status &&
                OpenDatabaseAndInitialize(is_new_database))
            {
                // The timer is created only on the first successful open. Reopening a database
                // through Open Database, New Database or Restore does not add a second Tick
                // handler.
                if (null == this.m_timer)
                {
                    this.m_timer = new DispatcherTimer();
                    this.m_timer.Tick += OnTimer;
                    // The TimeSpan arguments are days, hours, minutes, seconds and milliseconds,
                    // so OnTimer runs every 100 ms. Status messages therefore clear within about a
                    // tenth of a second of their deadline.
                    this.m_timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                    this.m_timer.Start();
                }
            }
        }

        /// <summary>
        /// Shared by startup, restore, logout and the New Database fallback. It returns false and
        /// closes the window when the database cannot be opened or when the login dialog is
        /// cancelled, so callers must expect the window to be closing after a false result.
        /// </summary>
        private bool OpenDatabaseAndInitialize(bool is_new_database)
        {
            if (OpenDatabase())
            {
                if (is_new_database)
                {
                    this.m_db.LogActivity("Database initialized");

                    // A freshly created database has no stock check, so any confirmed entries left
                    // in memory from an earlier database are dropped.
                    this.m_confirmed_inventory.Clear();
                }

                // Logins must be read before CreateOrLoginUser, which chooses first-user setup
                // when m_logins is empty and the login dialog otherwise.
                ReadLogins();

                // If no logins are found - create an admin user.  Otherwise, login as an existing user.
                this.m_current_login = CreateOrLoginUser();
                if (this.m_current_login == null)
                {
                    this.Close();
                    return false;
                }
            }
            else
            {
                this.Close();
                return false;
            }

            // Users without edit rights lose New and Delete. The Edit entry is relabelled "View",
            // and HandleGridContextMenu dispatches on that header text, so the label decides which
            // branch runs.
            if (this.m_current_login.CanEditInventory)
            {
                this.m_delete_inventory_menu_item.Visibility = System.Windows.Visibility.Visible;
                this.m_new_inventory_menu_item.Visibility = System.Windows.Visibility.Visible;
                this.m_edit_inventory_menu_item.Header = "Edit";
            }
            else
            {
                this.m_delete_inventory_menu_item.Visibility = System.Windows.Visibility.Collapsed;
                this.m_new_inventory_menu_item.Visibility = System.Windows.Visibility.Collapsed;
                this.m_edit_inventory_menu_item.Header = "View";
            }

            // Setup window Title
            this.Title = "CMS - " + this.m_database_file + " (" + m_current_login.Name + ")";

            // Load some important data from the database
            CASData.ReadCASData(this.m_db);

            Refresh();
            // Any stored value other than the exact string "true", including a missing setting,
            // means no stock check is running.
            this.m_is_stock_check_active = m_db.GetSetting("stock_check_active", "false") == "true";
            SetStockCheckPopupVisibility();
            SelectTab("quickview");
            return true;
        }

        /// <summary>
        /// Reloads every bound collection from the database. Storage locations and groups are read
        /// before ReadInventory, because ReadInventory turns each item's location and group names
        /// into IDs through the StorageLocation and StorageGroup caches.
        /// </summary>
        private void Refresh()
        {
            ReadLogins();

            // Refresh data collections.  N.B.  - Establishing the binding destinations for the lists is 
            // handled in the XAML.  We simply clear the lists (to preserve the bindings) and add or remove items as needed.
            this.m_storage_locations.Clear();
            StorageLocation.ReadStorageLocations(this.m_db);
            StorageLocation.All().ForEach(x => { this.m_storage_locations.Add(x); });

            this.m_storage_groups.Clear();
            StorageGroup.ReadStorageGroups(this.m_db);
            StorageGroup.All().ForEach(x => { this.m_storage_groups.Add(x); });

            ReadInventory();

            InitializeOwnerComboBoxes();
            InitializeLocationComboBoxes();
            InitializeLoginComboBoxes();
            RefreshBackupFileList();

            // Setup Reports combo.
            var first_item = new ComboBoxItem();
            first_item.Content = "Select a report";
            m_report_combo.Items.Clear();
            m_report_combo.Items.Add(first_item);

            foreach (var report_definition in m_report_definitions.Reports)
            {
                var item = new ComboBoxItem();
                item.Tag = report_definition.Tag;
                item.Content = report_definition.Title;
                this.m_report_combo.Items.Add(item);
            }

            this.m_report_combo.SelectedIndex = 0;

            // Setup the MSDS location
            this.m_setup_msds_textbox.Text = GetSetting("sds_location", "");
            this.m_is_stock_check_active = m_db.GetSetting("stock_check_active", "false") == "true";
            SetStockCheckPopupVisibility();
        }

        /// <summary>
        /// Loops over the inclusive index range given by the enum. Each column gets the same style
        /// in both the editable and the read-only inventory grid.
        /// </summary>
        private void SetupSecurityHeaders()
        {
            for (int i = (int)EInventoryColumn.CWC, end = (int)EInventoryColumn.SECURITY_OTHER; i <= end; ++i)
            {
                SetColumnHeaderStyle(m_inventory_grid, i, 20, 120, Brushes.Red, Brushes.White, true);
                SetColumnHeaderStyle(m_view_grid, i, 20, 120, Brushes.Red, Brushes.White, true);
            }
        }

        private void SetupHealthHeaders()
        {
            for (int i = (int)EInventoryColumn.CARCINOGEN, end = (int)EInventoryColumn.ACUTE_TOXICITY; i <= end; ++i)
            {
                SetColumnHeaderStyle(m_inventory_grid, i, 20, 120, Brushes.Blue, Brushes.White, true);
                SetColumnHeaderStyle(m_view_grid, i, 20, 120, Brushes.Blue, Brushes.White, true);
            }
        }

        private void SetupPhysicalHeaders()
        {
            for (int i = (int)EInventoryColumn.CORROSIVE, end = (int)EInventoryColumn.PHYSICAL_OTHER; i <= end; ++i)
            {
                SetColumnHeaderStyle(m_inventory_grid, i, 20, 120, Brushes.Yellow, Brushes.Black, true);
                SetColumnHeaderStyle(m_view_grid, i, 20, 120, Brushes.Yellow, Brushes.Black, true);
            }
        }

        /// <summary>
        /// When vertical_text is true the header is rotated 270 degrees with a LayoutTransform,
        /// which is applied before layout. Width and height are therefore swapped on the unrotated
        /// element: callers pass width 20 and height 120, the setters make the header 120 wide and
        /// 20 high, and after rotation it takes up a slot 20 wide and 120 tall. A null brush skips
        /// that setter. The new style replaces any HeaderStyle the column already had.
        /// </summary>
        private void SetColumnHeaderStyle(DataGrid grid, int column, double width, double height, Brush background_color, Brush text_color, bool vertical_text)
        {
            Style style = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));

            style.Setters.Add(new Setter()
            {
                Property = vertical_text ? DataGridColumnHeader.WidthProperty : DataGridColumnHeader.HeightProperty,
                Value = height
            });
            style.Setters.Add(new Setter()
            {
                Property = vertical_text ? DataGridColumnHeader.HeightProperty : DataGridColumnHeader.WidthProperty,
                Value = width
            });
            if (null != background_color)
            {
                style.Setters.Add(new Setter()
                {
                    Property = DataGridColumnHeader.BackgroundProperty,
                    Value = background_color
                });
            }
            if (null != text_color)
            {
                style.Setters.Add(new Setter()
                {
                    Property = DataGridColumnHeader.ForegroundProperty,
                    Value = text_color
                });
            }
            if (vertical_text)
            {
                style.Setters.Add(new Setter()
                {
                    Property = DataGridColumnHeader.LayoutTransformProperty,
                    Value = new RotateTransform(270)
                });
                style.Setters.Add(new Setter()
                {
                    Property = DataGridColumnHeader.PaddingProperty,
                    Value = new Thickness(10, 0, 0, 0)
                });
                style.Setters.Add(new Setter()
                {
                    Property = DataGridColumnHeader.BorderThicknessProperty,
                    Value = new Thickness(0.5)
                });
                style.Setters.Add(new Setter()
                {
                    Property = DataGridColumnHeader.BorderBrushProperty,
                    Value = Brushes.Black
                });
            }

            grid.Columns[column].HeaderStyle = style;
        }

        /// <summary>
        /// A name containing a backslash is taken as a ready-made path and returned unchanged,
        /// without setting the data or backup folders. A bare name such as "config.json" becomes
        /// &lt;CommonApplicationData&gt;\CMS\config.json. Directory.CreateDirectory makes the
        /// folders if needed and does nothing when they already exist.
        /// </summary>
        private string LocateDataFile(string filename)
        {
            if (filename.Contains('\\'))
            {
                return filename;
            }

            // Data files are located in
            //      %PROGRAMDATA%/CMS
            m_data_path = Path.Combine(m_program_data, "CMS");
            Directory.CreateDirectory(m_data_path);

            // Create backup path
            m_backup_path = Path.Combine(m_data_path, "Backup");
            Directory.CreateDirectory(m_backup_path);

            return Path.Combine(m_data_path, filename);
        }

        /// <summary>
        /// Opens m_database_file into a new CIMSDB and runs the schema checks. If the file is still
        /// missing, it looks for template.db in the current directory and then three levels up,
        /// relative to the current directory. Every failure, including ones thrown here, ends in
        /// the catch, which shows the innermost exception message and returns false.
        /// </summary>
        private bool OpenDatabase()
        {
            bool status = false;

            try
            {
                if (!File.Exists(this.m_database_file))
                {
                    string current_dir = Environment.CurrentDirectory;
                    System.Diagnostics.Trace.WriteLine("Current directory: " + current_dir);
                    string empty_template = System.IO.Path.Combine(current_dir, "template.db");
                    if (!File.Exists(empty_template))
                    {
                        empty_template = "..\\..\\..\\template.db";
                    }
                    if (File.Exists(empty_template))
                    {
                        File.Copy(empty_template, this.m_database_file);
                    }
                    else
                    {
                        throw new Exception("Unable to find empty database file.");
                    }
                }

                if (File.Exists(this.m_database_file))
                {
                    // Make sure the database isn't readonly
                    File.SetAttributes(this.m_database_file, File.GetAttributes(this.m_database_file) & ~FileAttributes.ReadOnly);

                    this.m_db = new CIMSDB(this.m_database_file);
                    status = this.m_db.Connect();
                    if (status)
                    {
                        // Schema upgrades run only on a successful connection, and before anything
                        // reads InventoryItems, which may lack the newer columns.
                        CheckTables();
                    }
                }
                else
                {
                    throw new Exception("Unable to create CIMS database.");
                }
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                ShowErrorMessage("Database Initialization Error", "A database initialization error occurred on \"{0}\"\r\n{1}", this.m_database_file, ex.Message);
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Opens a second database without touching m_db, for checking a backup before restoring
        /// it. It returns null if the file does not exist and throws if it exists but Connect
        /// fails. The caller has to Disconnect the returned object.
        /// </summary>
        private CIMSDB OpenDatabase(string path)
        {
            CIMSDB db = null;

            if(File.Exists(path))
            {
                // Make sure the database isn't readonly
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);

                CIMSDB disconnected_db;
                disconnected_db = new CIMSDB(path);

                if(disconnected_db.Connect())
                {
                    db = disconnected_db;
                }
                else
                {
                    throw new Exception("Unable to connect to CMS database.");
                }
            }

            return db;
        }

        /// <summary>
        /// Brings an older database up to the current schema. Each table, column and row is created
        /// only when it is missing, so running this on an up-to-date file changes nothing except
        /// rewriting database_version. The status values 1, 2 and 3 named here are the ones the
        /// stock-check code assigns: found, orphan, and seen at another location.
        /// </summary>
        private void CheckTables()
        {
            if (!this.m_db.TableExists("Orphans"))
            {
                string q = "CREATE TABLE Orphans (Barcode TEXT, ExpectedLocation TEXT, InventoryDate TEXT)";
                this.m_db.Execute(q);
                this.m_db.LogActivity("Created Orphans table");
            }

            if (!this.m_db.TableExists("InventoryStatusNames"))
            {
                this.m_db.Execute("CREATE TABLE InventoryStatusNames (Status INT, Name TEXT)");
                this.m_db.Execute("INSERT INTO InventoryStatusNames (Status, Name) VALUES (0, ' ')");
                this.m_db.Execute("INSERT INTO InventoryStatusNames (Status, Name) VALUES (1, 'Found')");
                this.m_db.Execute("INSERT INTO InventoryStatusNames (Status, Name) VALUES (2, 'No Record')");
                this.m_db.Execute("INSERT INTO InventoryStatusNames (Status, Name) VALUES (3, 'Moved')");
                this.m_db.LogActivity("Created InventoryStatusNames table");
            }

            if (!this.m_db.TableExists("Settings"))
            {
                this.m_db.Execute("CREATE TABLE Settings (SettingKey TEXT PRIMARY KEY, SettingValue TEXT)");
                this.m_db.LogActivity("Created Settings table");
            }

            if (!this.m_db.ColumnExists("InventoryItems", "InventoryStatus"))
            {
                this.m_db.Execute("ALTER TABLE InventoryItems ADD COLUMN InventoryStatus INTEGER");
                this.m_db.LogActivity("Created InventoryItems.InventoryStatus column");
            }

            if (!this.m_db.ColumnExists("InventoryItems", "StockCheckLocation"))
            {
                this.m_db.Execute("ALTER TABLE InventoryItems ADD COLUMN StockCheckLocation TEXT");
                this.m_db.LogActivity("Created InventoryItems.StockCheckLocation column");
            }

            if (!this.m_db.ColumnExists("InventoryItems", "LastInventoryDate"))
            {
                this.m_db.Execute("ALTER TABLE InventoryItems ADD COLUMN LastInventoryDate TEXT");
                this.m_db.LogActivity("Created InventoryItems.LastInventoryDate column");
            }

            // Insure required records exist in tables.
            if(!this.m_db.RowExists("SELECT Name FROM InventoryStatusNames WHERE Status = 0"))
            {
                this.m_db.Execute("INSERT INTO InventoryStatusNames (Status, Name) VALUES (0, ' ')");
            }
            
            // Setup the default SDS location
            var sds_location = this.GetSetting("sds_location", null);
            if (null == sds_location)
            {
                string default_sds_location = System.IO.Path.Combine(m_data_path, "SDS");
                this.SaveSetting("sds_location", default_sds_location);
            }

            // Update db version
            this.m_db.SetSetting("database_version", "1.3");
        }

        private bool AreLoginsInitialized()
        {
            return m_db.RowExists("SELECT * FROM Logins");
        }

        /// <summary>
        /// Reloads the Login and Owner caches from the database, then copies them into three
        /// places. m_logins serves FindLogin and the first-user check, m_login_collection is bound
        /// to the user grid, and m_owners feeds the owner grid and the inventory dialog. The
        /// targets are cleared first so entries are never doubled.
        /// </summary>
        private void ReadLogins()
        {
            Login.ReadLogins(this.m_db);
            Common.Owner.ReadOwners(this.m_db);
            m_logins.Clear();
            m_owners.Clear();
            m_login_collection.Clear();

            Login.All().ForEach(x => m_logins.Add(x));
            Login.All().ForEach(x => m_login_collection.Add(x));

            Common.Owner.All().ForEach(x => m_owners.Add(x));
        }

        /// <summary>
        /// Rebuilds m_inventory from every InventoryItems row, and the callback returns true after
        /// each row. Names are turned into IDs using the location and group caches, which must
        /// already be loaded. When the item's CAS number is in the CAS data, the CWC, theft and
        /// carcinogen flags come from that table instead of the stored row.
        /// </summary>
        private void ReadInventory()
        {
            m_inventory.Clear();
            m_db.RunQuery("SELECT * FROM InventoryItems", 
                (DbDataReader reader, int row) =>
                {
                    var inventory = new InventoryItem(reader);

                    // If we're reading a database that is an older version, there are some fields that will need to be 
                    // initialized based on othe fields.  At the moment the only field is the LocationID field.

                    // Location ID
                    if (!string.IsNullOrWhiteSpace(inventory.Location))
                    {
                        // StorageLocation.Find is used only for a non-blank name, so an item
                        // without a location keeps whatever LocationID the InventoryItem
                        // constructor set.
                        inventory.LocationID = StorageLocation.Find(inventory.Location);
                    }
                    if (!string.IsNullOrWhiteSpace(inventory.StorageGroupName))
                    {
                        inventory.StorageGroupID = StorageGroup.Find(inventory.StorageGroupName);
                    }
                    var casdata = CASData.Find(inventory.CASNumber);
                    if (null != casdata)
                    {
                        inventory.CWC = casdata.CWCFlag;
                        inventory.Theft = casdata.TheftFlag;
                        inventory.Carcinogen = casdata.CarcinogenFlag;
                    }

                    // Add to Inventory collection.
                    this.m_inventory.Add(inventory);
                    return true;
                });
        }

        /// <summary>
        /// Shows only the toolbar images and labels whose Tag matches one of the given strings. It
        /// never hides anything, so controls that are not named keep their current visibility.
        /// Every Image and Label under the toolbar needs a non-null Tag, because Tag.ToString() is
        /// called on each one.
        /// </summary>
        private void EnableTabs(params string[] tags)
        {
            var labels = this.FindLabels(m_toolbar);
            foreach (var image in this.FindImages(m_toolbar))
            {
                if (tags.Contains(image.Tag.ToString()))
                {
                    image.Visibility = Visibility.Visible;
                }
            }

            foreach (var label in labels)
            {
                if (tags.Contains(label.Tag.ToString()))
                {
                    label.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Mirror of EnableTabs: it only collapses the matching images and labels and leaves all
        /// others as they are.
        /// </summary>
        private void DisableTabs(params string[] tags)
        {
            var labels = this.FindLabels(m_toolbar);
            foreach (var image in this.FindImages(m_toolbar))
            {
                if (tags.Contains(image.Tag.ToString()))
                {
                    image.Visibility = Visibility.Collapsed;
                }
            }

            foreach (var label in labels)
            {
                if (tags.Contains(label.Tag.ToString()))
                {
                    label.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Role-based visibility is applied on top of the toolbar's current state, because Enable
        /// and Disable only touch the tags they name. A role string outside these four cases
        /// changes nothing. Only admin enables the New Database menu.
        /// </summary>
        private void SetTabVisibility(string role)
        {
            switch(role)
            {
                case "viewer":
                    // For a viewer, "inventory" is named in neither list, so that icon keeps
                    // whatever visibility it already had.
                    DisableTabs("stockcheck", "import", "user", "settings", "reports");
                    m_new_db_menu.IsEnabled = false;
                    break;
                case "auditor":
                    DisableTabs("import", "user", "settings");
                    EnableTabs("stockcheck", "inventory", "reports");
                    m_new_db_menu.IsEnabled = false;
                    break;
                case "manager":
                    DisableTabs("user");
                    m_new_db_menu.IsEnabled = false;
                    EnableTabs("stockcheck", "inventory", "reports", "import", "settings");
                    break;
                case "admin":
                    // All tabs are visible
                    EnableTabs("stockcheck", "inventory", "reports", "import", "user", "settings");
                    m_new_db_menu.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Shows the login dialog only when the Logins table has at least one row, and otherwise
        /// returns null. The database's CurrentUser is set before LogActivity, so the login entry
        /// is recorded under that user. Cancelling the dialog returns null, which makes
        /// OpenDatabaseAndInitialize close the window.
        /// </summary>
        private Login LogUserIn()
        {
            Login user_login = null;

            if(AreLoginsInitialized())
            {
                var dlg = new LoginDialog(this);

                if (true == dlg.ShowDialog())
                {
                    var login = dlg.UserLogin;
                    SetTabVisibility(login.Role);
                    user_login = login;
                    m_db.CurrentUser = login.Name;
                    m_db.LogActivity("User {0} logged in", login.Name);
                }
                else
                {
                    user_login = null;
                }
            }

            return user_login;
        }

        /// <summary>
        /// With role null the dialog shows a role picker and the chosen role is used; with a fixed
        /// role, as for the first admin, the picker stays hidden. The prompt depends on whether any
        /// login exists yet. CreateLogin returning null is reported using the database's LastError,
        /// and the method returns null.
        /// </summary>
        private Login CreateNewUser(string role)
        {
            Login user_init = null;
            string message;
            if (this.m_logins.Count == 0)
            {
                // Admin is setting up the system
                message = "Welcome to CMS.  To get started, please enter your name, a login name, and password. Then click the Save button and CMS will be initialized.";
            }
            else
            {
                message = "Please enter the new user's name, his/her login name, password, and role. Then click the Save button to store the new user's login information.";
            }

            var dlg = new SetupDialog(message);

            if(null == role)
            {
                dlg.ShowRoles();
            }

            if(true == dlg.ShowDialog())
            {
                var name = dlg.Login;
                if(null == role)
                {
                    role = dlg.Role;
                }
                user_init = this.m_db.CreateLogin(name, dlg.Password, dlg.OwnerName, role);
                if(null != user_init)
                {
                    this.m_db.LogActivity("Created new user {0}", name);
                    // The login caches are refreshed right away, so FindLogin and the user grid
                    // include the new account.
                    ReadLogins();
                }
                else
                {
                    ShowInfoMessage("Create User", this.m_db.LastError);
                }
            }

            return user_init;
        }

        /// <summary>
        /// An empty login list means first use: the user creates the admin account and becomes the
        /// current user without a separate login step. Otherwise the normal login dialog is shown.
        /// </summary>
        private Login CreateOrLoginUser()
        {
            if (m_logins.Count == 0)
            {
                var user_login = CreateNewUser("admin");
                if(null != user_login)
                {
                    m_db.CurrentUser = user_login.Name;
                }
                return user_login;
            }

            return LogUserIn();
        }

        /// <summary>
        /// Counts modified inventory items, locations and groups through their IsModified flags,
        /// and returns true when any count is above zero. Owners are not counted here.
        /// </summary>
        private bool CheckForModified(out int modified_storage_locations, out int modified_storage_groups, out int modified_inventory_items)
        {
            modified_inventory_items = m_inventory.Where(x => x.IsModified).Count();
            modified_storage_locations = m_storage_locations.Where(x => x.IsModified).Count();
            modified_storage_groups = m_storage_groups.Where(x => x.IsModified).Count();

            return modified_inventory_items > 0 ||
                   modified_storage_locations > 0 ||
                   modified_storage_groups > 0;
        }

        /// <summary>
        /// Writes settings and then inventory into one shared error list. Duplicate messages are
        /// skipped, so each error appears once in the combined dialog. It returns true only when no
        /// error was collected; the "saved" box appears only on success, and only if show_dialog is
        /// set.
        /// </summary>
        private bool SaveUpdates(bool show_dialog)
        {
            var errors = new List<string>();
            SaveSettings(errors);
            SaveInventoryItems(errors);

            if (errors.Count > 0)
            {
                var errors_joined = string.Join("\r\n", errors);
                ShowErrorMessage("Database Error", "{0}", errors_joined);
            }
            else if(show_dialog)
            {
                MessageBox.Show("Your changes have been saved.", "Save Changes", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            return errors.Count == 0;
        }

        /// <summary>
        /// CreateNewUser already calls ReadLogins on success, so this second call simply reloads
        /// the same rows.
        /// </summary>
        private void AddNewUser(object sender, RoutedEventArgs e)
        {
            if (CreateNewUser(null) != null)
            {
                // User was created
                ReadLogins();
            }
        }

        /// <summary>
        /// The text is passed through string.Format, so literal braces in fmt or in a string joined
        /// into it must be doubled.
        /// </summary>
        private void Trace(string fmt, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine(string.Format(fmt, args));
        }

        /// <summary>
        /// The overloads differ only in the Tag type. Location combos need int tags, because the
        /// stock-check code reads them with an (int) cast that would fail on a string.
        /// </summary>
        private void AddComboItem(ComboBox combo, string name, string tag)
        {
            var item = new ComboBoxItem();
            item.Content = name;
            item.Tag = tag;
            combo.Items.Add(item);
        }

        private void AddComboItem(ComboBox combo, string name, int tag)
        {
            var item = new ComboBoxItem();
            item.Content = name;
            item.Tag = tag;
            combo.Items.Add(item);
        }

        /// <summary>
        /// Fills the combo in a fixed order: "Any" if asked for, "None" if asked for, then every
        /// location sorted by name. With both sentinels and three locations, index 0 is Any, 1 is
        /// None and 2 to 4 are the locations. A selected_index of -1 leaves nothing selected.
        /// </summary>
        private void InitializeLocationCombo(ComboBox combo_box, bool include_any, bool include_none, int selected_index = 0)
        {
            combo_box.Items.Clear();
            if (include_any)
            {
                AddComboItem(combo_box, "Any", ANY_LOCATION);
            }
            if (include_none)
            {
                AddComboItem(combo_box, "None", NO_LOCATION);
            }
            foreach (var location in StorageLocation.Locations.OrderBy(x => x.Name))
            {
                AddComboItem(combo_box, location.Name, location.StorageLocationID);
            }
            if (selected_index >= 0)
            {
                combo_box.SelectedIndex = selected_index;
            }
        }

        /// <summary>
        /// Rebuilds the combo only when its item names and the cached location names differ, so an
        /// existing selection survives tab switches. The first loop finds combo entries no longer
        /// backed by a location; the second finds locations missing from the combo. A rebuild
        /// resets the selection to selected_index.
        /// </summary>
        private void UpdateLocationCombo(ComboBox combo_box, bool include_any, bool include_none, int selected_index = 0)
        {
            bool need_to_recreate = false;

            HashSet<string> names = new HashSet<string>();

            // See if we have any items missing from the combobox.
            foreach (ComboBoxItem item in combo_box.Items)
            {
                var item_name = item.Content.ToString();
                names.Add(item_name);
                if(item_name != "Any" &&
                   item_name != "None" &&
                   null == StorageLocation.Locations.FirstOrDefault(x => x.Name == item_name))
                {
                    need_to_recreate = true;
                }
            }

            // If we haven't found a difference yet, we need to look again using our data.
            foreach (var location in StorageLocation.Locations.OrderBy(x => x.Name))
            {
                if (!names.Contains(location.Name))
                {
                    need_to_recreate = true;
                }
            }

            // If there is a difference, regenerate the combobox.
            if (need_to_recreate)
            {
                InitializeLocationCombo(combo_box, include_any, include_none, selected_index);
            }
        }
        
        /// <summary>
        /// Same two-way name comparison as UpdateLocationCombo, but against logins freshly fetched
        /// from the database, matched by display name. The rebuild goes through
        /// InitializeLoginComboBoxes, which always refills m_report_user_combo with "Any" first and
        /// selects index 0, whatever arguments were passed here.
        /// </summary>
        private void UpdateUserCombo(ComboBox combo_box, bool include_any, bool include_none, int selected_index = 0)
        {
            bool need_to_recreate = false;

            HashSet<string> names = new HashSet<string>();
            this.m_db.RefreshLogins();
            var logins = this.m_db.FetchLogins();

            // See if we have any items missing from the combobox.
            foreach (ComboBoxItem item in combo_box.Items)
            {
                var item_name = item.Content.ToString();
                names.Add(item_name);
                if (item_name != "Any" &&
                   item_name != "None" &&
                   null == logins.FirstOrDefault(x => x.Name == item_name))
                {
                    need_to_recreate = true;
                }
            }

            // If we haven't found a difference yet, we need to look again using our data.
            foreach (var location in logins.OrderBy(x => x.LoginName))
            {
                if(!names.Contains(location.Name))
                {
                    need_to_recreate = true;
                }
            }

            // If there is a difference, regenerate the combobox.
            if (need_to_recreate)
            {
                InitializeLoginComboBoxes();
            }
        }

        /// <summary>
        /// The owner combo uses string tags "any" and "none" for its sentinels. Reports receive the
        /// displayed text, not the tag.
        /// </summary>
        private void InitializeOwnerCombo(ComboBox combo_box)
        {
            combo_box.Items.Clear();
            AddComboItem(combo_box, "Any", "any");
            AddComboItem(combo_box, "None", "none");
            foreach (var owner in Common.Owner.All().OrderBy(x => x.Name))
            {
                AddComboItem(combo_box, owner.Name, owner.Name);
            }
            combo_box.SelectedIndex = 0;
        }

        /// <summary>
        /// Refreshes owners from the database and rebuilds the report owner combo only when its
        /// names differ from the stored owner names.
        /// </summary>
        private void UpdateOwnerCombo(ComboBox combo_box)
        {
            bool need_to_recreate = false;

            HashSet<string> names = new HashSet<string>();
            this.m_db.RefreshOwners();
            var owners = this.m_db.FetchOwners();

            // See if we have any items missing from the combobox.
            foreach (ComboBoxItem item in combo_box.Items)
            {
                var item_name = item.Content.ToString();
                names.Add(item_name);
                if (item_name != "Any" &&
                   item_name != "None" &&
                   null == owners.FirstOrDefault(x => x.Name == item_name))
                {
                    need_to_recreate = true;
                }
            }

            // If we haven't found a difference yet, we need to look again using our data.
            foreach (var location in owners.OrderBy(x => x.Name))
            {
                if (!names.Contains(location.Name))
                {
                    need_to_recreate = true;
                }
            }

            // If there is a difference, regenerate the combobox.
            if (need_to_recreate)
            {
                InitializeOwnerComboBoxes();
            }
        }

        /// <summary>
        /// The search combo offers "Any"; the report combo offers "Any" and "None". The stock-check
        /// combo has no sentinel and starts with no selection, so barcode entry stays disabled
        /// until a location is picked.
        /// </summary>
        private void InitializeLocationComboBoxes()
        {
            InitializeLocationCombo(m_search_location_combo, true, false, 0);
            InitializeLocationCombo(m_report_location_combo, true, true, 0);
            InitializeLocationCombo(m_stock_check_location_combo, false, false, -1);
        }
        /// <summary>
        /// The "Any" entry carries an int tag while the login entries carry string names.
        /// OnRunReport reads only the displayed text, so the mixed types do not matter there.
        /// </summary>
        private void InitializeLoginComboBoxes()
        {
            this.m_report_user_combo.Items.Clear();
            AddComboItem(m_report_user_combo, "Any", -1);
            this.m_db.RefreshLogins();
            var logins = m_db.FetchLogins();
            foreach (var login in logins.OrderBy(x => x.LoginName))
            {
                AddComboItem(m_report_user_combo, login.Name, login.Name);
            }
            this.m_report_user_combo.SelectedIndex = 0;
        }

        private void InitializeOwnerComboBoxes()
        {
            Common.Owner.ReadOwners(this.m_db);
            InitializeOwnerCombo(m_report_owner_combo);
        }

        /// <summary>
        /// Copies one item into the quick-view panel. A space flag character means the flag is not
        /// set. CWC is shown as text, with a space or '*' shown as blank. Sizes use one decimal
        /// place, so 2.5 shows "2.5", 10 shows "10.0", and a null value shows a single space.
        /// ClearSearchTabData passes a new InventoryItem here to blank the panel.
        /// </summary>
        private void ShowQuickData(InventoryItem item)
        {
            // Set flags values.
            if (item.CWC != ' ' && item.CWC != '*')
            {
                this.m_cwc.Text = item.CWC.ToString();
            }
            else
            {
                this.m_cwc.Text = "";
            }
            this.m_theft.IsChecked = item.Theft != ' ';
            this.m_other_security.IsChecked = item.OtherSecurity != ' ';
            this.m_carcinogen.IsChecked = item.Carcinogen != ' ';
            this.m_health_hazard.IsChecked = item.HealthHazard != ' ';
            this.m_irritant.IsChecked = item.Irritant != ' ';
            this.m_accute_toxicity.IsChecked = item.AcuteToxicity != ' ';
            this.m_corrosive.IsChecked = item.Corrosive != ' ';
            this.m_explosive.IsChecked = item.Explosive != ' ';
            this.m_flammable.IsChecked = item.Flamable != ' ';
            this.m_oxidizer.IsChecked = item.Oxidizer != ' ';
            this.m_compressed_gas.IsChecked = item.CompressedGas != ' ';
            this.m_other_physical_hazard.IsChecked = item.OtherHazard != ' ';

            // Set label values
            this.m_quickview_barcode.Content = item.Barcode;
            this.m_quickview_chemical_name.Content = item.ChemicalName;
            this.m_quickview_casnumber.Content = item.CASNumber;
            this.m_quickview_location.Content = item.Location;
            this.m_quickview_datein.Content = item.DateIn;
            this.m_quickview_expiry.Content = item.ExpirationDate;
            this.m_quickview_group.Content = item.StorageGroupName;
            this.m_quickview_size.Content = item.ContainerSize.HasValue ? $"{item.ContainerSize.Value:0.0}" : " ";
            this.m_quickview_remaining.Content = item.RemainingQuantity.HasValue ? $"{item.RemainingQuantity.Value:0.0}" : " ";
            this.m_quickview_units.Content = item.Units;
            this.m_quickview_state.Content = item.State;
            this.m_quickview_msds.Content = item.MSDS;
            this.m_quickview_owner.Content = item.Owner;
            this.m_quickview_notes.Content = item.Notes;
        }

        /// <summary>
        /// Depth-first, pre-order walk of the visual tree. A callback returning false ends the loop
        /// at that level and skips that child's subtree, while the ancestors' loops keep going.
        /// FindLabels and FindImages always return true, so they visit the whole tree.
        /// </summary>
        private delegate bool ProcessVisual(Visual v);
        private void EnumVisual(Visual myVisual, ProcessVisual callback)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
            {
                Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);

                // invoke the callback
                if (!callback(childVisual))
                    break;

                // perform a recursive call, till there are no more children
                EnumVisual(childVisual, callback);
            }
        }

        private List<Label> FindLabels(Visual parent)
        {
            List<Label> result = new List<Label>();

            EnumVisual(parent, x =>
            {
                if (x is Label)
                    result.Add(x as Label);

                return true; // continue searching
            });
            return result;
        }

        private List<Image> FindImages(Visual parent)
        {
            List<Image> result = new List<Image>();

            EnumVisual(parent, x =>
            {
                if (x is Image)
                    result.Add(x as Image);

                return true; // continue searching
            });
            return result;
        }

        /// <summary>
        /// Used as the progress callback of both importers. Each message is trimmed at the end and
        /// given exactly one newline. DoEvents lets the text box repaint, since the import runs on
        /// the UI thread.
        /// </summary>
        private void LogImportMessage(string fmt, params object[] args)
        {
            string message = string.Format(fmt, args).TrimEnd() + "\n";
            m_import_output.AppendText(message);
            m_import_output.ScrollToEnd();
            DoEvents();
        }

        /// <summary>
        /// Single quotes in the key are doubled, so a key like o'x becomes the literal 'o''x'
        /// inside the query. default_value is passed on to ReadScalar for the case where no row
        /// matches.
        /// </summary>
        private string GetSetting(string key, string default_value)
        {
            var value = this.m_db.ReadScalar($"SELECT * FROM Settings WHERE SettingKey = '{key.Replace("'", "''")}'", "SettingValue", default_value);
            return value;
        }

        /// <summary>
        /// Delete-then-insert keeps at most one row per key. A null or blank value leaves the key
        /// deleted, so the next GetSetting returns the caller's default. The value goes in through
        /// a placeholder rather than being spliced into the SQL text.
        /// </summary>
        private void SaveSetting(string key, string value)
        {
            this.m_db.Execute($"DELETE FROM Settings WHERE SettingKey = '{key.Replace("'", "''")}'");

            if (!string.IsNullOrWhiteSpace(value))
            {
                var insert = new InsertStmt("Settings");
                insert.AddField("SettingKey", key);
                insert.AddPlaceholder("value", "SettingValue", value);
                insert.Execute(this.m_db);
            }
        }

        /// <summary>
        /// A synchronous Invoke of an empty delegate at Background priority returns only after the
        /// dispatcher has worked through its higher-priority queue, which includes layout and
        /// rendering. This lets labels and logs update during long work on the UI thread.
        /// </summary>
        public static void DoEvents()
        {
            Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(delegate { }));
        }

        /// <summary>
        /// A duration of 0 pushes the reset time 20 years ahead, so the text stays until replaced.
        /// Otherwise OnTimer puts back "Ready" once the time passes: 8000 ms clears about 8 seconds
        /// later, checked every 100 ms.
        /// </summary>
        private void SetStatusText(int duration_ms, string fmt, params object[] args)
        {
            if (duration_ms == 0)
            {
                m_status_reset_time = DateTime.Now.AddYears(20);
            }
            else
            {
                m_status_reset_time = DateTime.Now.AddMilliseconds(duration_ms);
            }
            this.m_status_text.Content = string.Format(fmt, args);
            DoEvents();
        }

        private void ShowErrorMessage(string title, string fmt, params object[] args)
        {
            MessageBox.Show(string.Format(fmt, args), title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Only the innermost exception's message is shown, since wrapper exceptions usually carry
        /// less specific text.
        /// </summary>
        private void ShowExceptionMessage(string title, Exception ex)
        {
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            ShowErrorMessage(title, "{0}", ex.Message);
        }

        private void ShowInfoMessage(string title, string fmt, params object[] args)
        {
            MessageBox.Show(string.Format(fmt, args), title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private bool AskYesNo(string title, string fmt, params object[] args)
        {
            return MessageBoxResult.Yes == MessageBox.Show(string.Format(fmt, args), title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        /// <summary>
        /// Opens an SDS document in its default viewer. The file name is resolved against the
        /// sds_location setting, and a separate error is shown for no setting, a missing folder, a
        /// blank file name and a missing file. If filename is itself a rooted path, Path.Combine
        /// returns it unchanged.
        /// </summary>
        private void ShowSDSFile(string filename)
        {
            var sds_location = GetSetting("sds_location", null);
            if (sds_location != null)
            {
                if (Directory.Exists(sds_location))
                {
                    if (!string.IsNullOrEmpty(filename))
                    {
                        string path = Path.Combine(sds_location, filename);
                        if (File.Exists(path))
                        {
                            System.Diagnostics.Process.Start(path);
                        }
                        else
                        {
                            ShowErrorMessage("SDS File Error", "The SDS data file \"{0}\" does not exist.", path);
                        }
                    }
                    else
                    {
                        ShowErrorMessage("SDS File Error", "There is no SDS data file associated with the selected item.");
                    }
                }
                else
                {
                    ShowErrorMessage("SDS File Error", "The SDS file directory, \"{0}\", does not exist.", sds_location);
                }
            }
            else
            {
                ShowErrorMessage("SDS File Error", "The SDS file location has not been set.  You can set this from the Settings page.");
            }
        }

        /// <summary>
        /// A location_id of 0 means "take the location from the stock-check combo". The selected
        /// item's int tag is read and the method calls itself with that ID to fill the list.
        /// </summary>
        private void UpdateStockCheckCurrentInventory(int location_id = 0)
        {
            if (0 == location_id)
            {
                var combo_box_item = m_stock_check_location_combo.SelectedItem as ComboBoxItem;
                if (combo_box_item != null)
                {
                    location_id = (int)combo_box_item.Tag;

                    // We'll call this method again to properly update the currrent sheck.
                    UpdateStockCheckCurrentInventory(location_id);
                }

            }

            // Only items at that location with InventoryStatus 0 are listed, so items already
            // found or marked moved in this stock check do not reappear. Each master item is
            // wrapped in a new StockCheckItem for the stock-check grid.
            var inventory_items = m_inventory.Where(x => x.LocationID == location_id && x.InventoryStatus == 0);
            m_current_inventory.Clear();
            foreach (var item in inventory_items)
            {
                var item_copy = new StockCheckItem(item);
                Trace("Adding stockcheck item {0}: \"{1}\"", item.InventoryID, item.ChemicalName);
                m_current_inventory.Add(item_copy);
            }
        }

        /// <summary>
        /// Replaces any entry with the same barcode, compared without regard to case, and then
        /// appends the new one, so a rescanned item moves to the end with its latest status. The
        /// popup is re-evaluated because the list may have gone from empty to non-empty.
        /// </summary>
        private void UpdateConfirmedInventory(StockCheckItem item)
        {
            string barcode = item.Barcode.ToLower();
            var confirm_item = m_confirmed_inventory.FirstOrDefault(x => x.Barcode.ToLower() == barcode);
            if (confirm_item != null)
            {
                m_confirmed_inventory.Remove(confirm_item);
            }
            m_confirmed_inventory.Add(item);
            SetStockCheckPopupVisibility();
        }

        /// <summary>
        /// Runs each tab's setup (combo refresh, stock-check reload, report run) before switching.
        /// The switch and the toolbar highlight are queued through Dispatcher.BeginInvoke, so they
        /// run after the current event finishes. An unknown or null tag does nothing. The matching
        /// label turns lime green and all others become transparent.
        /// </summary>
        private void SelectTab(string tag)
        {
            TabItem selected_tab = null;
            switch (tag)
            {
                case "quickview":
                    UpdateLocationCombo(m_search_location_combo, true, false, 0);
                    selected_tab = this.m_quickview_tab;
                    break;
                case "stockcheck":
                    SetUpStockCheckTab();
                    selected_tab = this.m_stock_check_tab;
                    break;
                case "settings":
                    selected_tab = this.m_setup_tab;
                    break;
                case"inventory":
                    selected_tab = this.m_view_tab;
                    break;
                case "import":
                    selected_tab = this.m_import_tab;
                    break;
                case "user":
                    selected_tab = this.m_user_tab;
                    break;
                case "reports":
                    SetUpReportTab();
                    selected_tab = this.m_report_tab;
                    break;
            }

            // Set active tab.
            if (null != selected_tab)
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    this.m_tab_control.SelectedItem = selected_tab;
                    foreach (Label label in this.FindLabels(m_toolbar))
                    {
                        if (label.Tag.ToString() == tag)
                        {
                            label.Background = Brushes.LimeGreen;
                        }
                        else
                        {
                            label.Background = Brushes.Transparent;
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// For an existing item, the stored version is read from the database before the dialog
        /// opens, so SaveInventoryItemChanges can list what changed. After OK, the owner, location
        /// and group names are refreshed from the IDs the dialog set, and only IDs above zero are
        /// looked up. It returns false for a null item or a cancelled dialog.
        /// </summary>
        private bool EditInventoryItem(InventoryItem item, bool is_new)
        {
            if (null != item)
            {
                if (!is_new)
                {
                    m_saved_inventory_item = this.m_db.FindByBarcode(item.Barcode);
                }
                var position = m_config_data == null ? null : m_config_data.EditDialog;
                var dlg = new InventoryDialog(item, m_owners, m_storage_locations, m_storage_groups, m_db, position, m_current_login.CanEditInventory);
                if (true == dlg.ShowDialog())
                {
                    if (item.OwnerID > 0)
                    {
                        item.Owner = Common.Owner.FindById(item.OwnerID).Name;
                    }
                    if (item.LocationID > 0)
                    {
                        item.Location = StorageLocation.Get(item.LocationID).Name;
                    }
                    if (item.StorageGroupID > 0)
                    {
                        item.StorageGroupName = StorageGroup.Get(item.StorageGroupID).Name;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Out-of-range indexes are ignored, so Previous on the first match and Next on the last do
        /// nothing. With 3 matches and n = 2 the label reads "Showing match 3 of 3", Next is
        /// disabled and Previous is enabled.
        /// </summary>
        private void ShowSearchResult(int n)
        {
            if (n >= 0 && n < this.m_search_matches.Count)
            {
                this.m_search_result_label.Content = $"Showing match {n + 1} of {this.m_search_matches.Count}";
                ShowQuickData(this.m_search_matches[n]); 
                this.m_search_result_cursor = n;
                this.m_search_next_button.IsEnabled = n < (this.m_search_matches.Count - 1);
                this.m_search_prev_button.IsEnabled = n > 0;
            }
        }

        /// <summary>
        /// The database is disconnected before copying so the file is not copied while in use.
        /// reconnect is false when the caller is about to delete or replace the file.
        /// </summary>
        /// <returns>The backup's path, or null when the backup failed</returns>
        private string BackUpDatabase(bool show_completion_message, string description, bool reconnect)
        {
            // An empty backup path falls back to the current directory.
            string backup_path = this.m_backup_path;

            if (backup_path.Length == 0)
            {
                backup_path = ".";
            }

            string backup_file = Path.GetFileNameWithoutExtension(this.m_database_file);
            string extension = Path.GetExtension(this.m_database_file);

            // The file name gets a timestamp, for example cms.db at 2:05:09 PM on the 3rd of the
            // 7th month gives cms20XX0703_140509.db, with a matching .txt note. Two backups in the
            // same second would collide, so the copy throws and null is returned.
            string datetime_prefix = $"{DateTime.Now:yyyyMMdd_HHmmss}";
            var save_path = $@"{backup_path}\{backup_file}{datetime_prefix}{extension}";
            var note_path = $@"{backup_path}\{backup_file}{datetime_prefix}{".txt"}";

            // Disconnecting only when connected makes this usable both from RestoreDatabase and
            // New Database, which have already dropped m_db, and from the normal backup path.
            if (this.m_db != null && this.m_db.IsConnected)
            {
                this.m_db.Disconnect();
            }

            try
            {
                // File.Copy does not overwrite, so the timestamped name is what keeps older
                // backups. The .txt note beside it holds the description typed by the user or
                // given by the caller.
                File.Copy(this.m_database_file, save_path);
                File.WriteAllText(note_path, description + "\r\n");
                if (show_completion_message)
                {
                    ShowInfoMessage("Database Backup", "The database has been backed up.\r\n    From: \"{0}\"\r\n    To:  \"{1}\"", this.m_database_file, save_path);
                }
            }
            catch (Exception ex)
            {
                ShowExceptionMessage("Backup Error", ex);
                save_path = null;
            }

            // Reconnect runs whether or not the copy worked, so a failed backup still leaves the
            // program connected. Callers pass false only when m_db has already been set to null.
            if (reconnect)
            {
                // Reconnect
                this.m_db.Connect();
            }

            // Refresh restore dialog menu
            RefreshBackupFileList();

            return save_path;
        }

        /// <summary>
        /// Lists only *.db files in the backup folder, newest first by file creation time. The .txt
        /// notes are not listed. The restore dialog binds to m_backup_files, so it sees the new
        /// order straight away.
        /// </summary>
        private void RefreshBackupFileList()
        {
            var files = Directory.GetFiles(m_backup_path, "*.db");

            this.m_backup_files.Clear();

            List<FileInfo> backup_file_list = new List<FileInfo>();
            foreach (var file in files)
            {
                var fi = new FileInfo(file);
                backup_file_list.Add(fi);
            }

            var sorted_file_list = from x in backup_file_list orderby x.CreationTime descending select x;
            foreach (var file_info in sorted_file_list)
            {
                var backup_file = new BackupFile(file_info.FullName, file_info.CreationTime);
                this.m_backup_files.Add(backup_file);
            }
        }

        /// <summary>
        /// m_db is dropped and the tabs are cleared before the file is touched, so nothing holds
        /// the old connection. The current file is then backed up without reconnecting, deleted,
        /// and replaced by the chosen backup. OpenDatabaseAndInitialize then asks for a login
        /// again; cancelling it closes the window. The success message appears only when the
        /// reopened database is connected and someone is logged in.
        /// </summary>
        private void RestoreDatabase(string path, bool show_completion_message)
        {
            // Disconnect database.
            if (this.m_db != null)
            {
                this.m_db.Disconnect();
                this.m_db = null;
            }

            ClearAllTabData();

            try
            {
                // Backup to event that we need the changes we've made since the backup. Without a
                // backup the live file is kept and opened again.
                if (BackUpDatabase(false, "Automatic backup prior to restore", false) == null)
                {
                    OpenDatabaseAndInitialize(false);
                    return;
                }

                File.Delete(this.m_database_file);
                File.Copy(path, this.m_database_file);
                OpenDatabaseAndInitialize(false);
                if (this.m_db != null && this.m_db.IsConnected && null != this.m_current_login && show_completion_message)
                {
                    ShowInfoMessage("Database Restore", "The database has been restored.\r\n    From: \"{0}\"\r\n    To:  \"{1}\"", path, this.m_database_file);
                }
            }
            catch (Exception ex)
            {
                ShowExceptionMessage("Database Restore Error", ex);
            }
        }

        /// <summary>
        /// Compares the SDS textbox with the saved setting without regard to case, records the
        /// result in m_sds_location_changed, and then checks the grids' modified flags. Owner edits
        /// are not counted.
        /// </summary>
        private bool UnsavedChangesExist()
        {
            int modified_storage_locations;
            int modified_storage_groups;
            int modified_inventory_items;

            string old_sds_location = this.m_setup_msds_textbox.Text;
            string new_sds_location = GetSetting("sds_location", "");
            this.m_sds_location_changed = (0 != string.Compare(old_sds_location, new_sds_location, true));

            return m_sds_location_changed || CheckForModified(out modified_storage_locations, out modified_storage_groups, out modified_inventory_items);
        }

        /// <summary>
        /// Writes back only locations, groups and owners flagged as modified. Each distinct error
        /// message is added to errors once. The return value counts the successful writes,
        /// including a changed SDS path; OnSettingsTabUnselected uses it to decide whether to
        /// Refresh. Unlike UnsavedChangesExist, the SDS comparison here is case-sensitive, and a
        /// blank textbox never clears the stored path.
        /// </summary>
        private int SaveSettings(List<string> errors)
        {
            if (this.m_db == null)
            {
                return 0;
            }
            int errors_encountered = 0;
            int updated_fields = 0;

            // Update storage locations.
            foreach (var location in m_storage_locations)
            {
                if (location.IsModified)
                {
                    // The old record is fetched before UpdateDatabase overwrites it, so the log
                    // can show both names. A location not yet in the database logs an empty old
                    // name.
                    var old_location = this.m_db.FetchStorageLocation(location.StorageLocationID);

                    var status = location.UpdateDatabase(this.m_db);
                    if (status.ErrorMessage != null)
                    {
                        ++errors_encountered;
                        if (!errors.Contains(status.ErrorMessage))
                        {
                            errors.Add(status.ErrorMessage);
                        }
                    }
                    else
                    {
                        this.m_db.LogActivity("Location \"{0}\" renamed to \"{1}\".", old_location == null ? "" : old_location.Name, location.Name);
                        ++updated_fields;
                    }
                }
            }

            // Update sorage groups.
            foreach (var group in m_storage_groups)
            {
                if (group.IsModified)
                {
                    var old_group = this.m_db.FetchStorageGroup(group.StorageGroupID);
                    var status = group.UpdateDatabase(this.m_db);
                    if (status.ErrorMessage != null)
                    {
                        ++errors_encountered;
                        if (!errors.Contains(status.ErrorMessage))
                        {
                            errors.Add(status.ErrorMessage);
                        }
                    }
                    else
                    {
                        m_db.LogActivity("Storage group renamed from \"{0}\" to \"{1}\".", old_group == null ? "" : old_group.Name, group.Name);
                        ++updated_fields;
                    }
                }
            }

            // Update owners.
            foreach (var owner in m_owners)
            {
                if (owner.IsModified)
                {
                    var status = owner.Update(this.m_db);
                    if (status.ErrorMessage != null)
                    {
                        ++errors_encountered;
                        if (!errors.Contains(status.ErrorMessage))
                        {
                            errors.Add(status.ErrorMessage);
                        }
                    }
                    else
                    {
                        this.m_db.LogActivity("Owner {0} updated.", owner.Name);
                        ++updated_fields;
                    }
                }
            }

            // Local file.
            var old_sds_location = GetSetting("sds_location", "");
            var new_sds_location = this.m_setup_msds_textbox.Text.Trim();
            if(!string.IsNullOrEmpty(new_sds_location) && old_sds_location != new_sds_location)
            {
                SaveSetting("sds_location", new_sds_location);
                this.m_db.LogActivity("SDS Location updated");
                ++updated_fields;
            }
            m_sds_location_changed = false;

            return updated_fields;
        }

        /// <summary>
        /// Writes every modified item and returns true only if none failed. Because
        /// inventory_updated is reset for each item, one log entry is written per saved item and
        /// each reads "1 location(s) updated."
        /// </summary>
        private bool SaveInventoryItems(List<string> errors)
        {
            int errors_encountered = 0;

            // Update inventory.
            foreach (var item in m_inventory)
            {
                int inventory_updated = 0;

                if (item.IsModified)
                {
                    var status = item.UpdateDatabase(this.m_db);
                    if (status.ErrorMessage != null)
                    {
                        if (!errors.Contains(item.ErrorMessage))
                        {
                            errors.Add(item.ErrorMessage);
                        }
                        errors_encountered++;
                    }
                    else
                    {
                        ++inventory_updated;
                    }
                }

                if (inventory_updated > 0)
                {
                    this.m_db.LogActivity("{0} location(s) updated.", inventory_updated);
                }
            }

            return errors_encountered == 0;
        }

        private void ClearReportTabData()
        {
            this.m_report_location_combo.SelectedIndex = 0;
            this.m_report_owner_combo.SelectedIndex = 0;
            this.m_report_combo.SelectedIndex = 0;
            ClearReportOutput();
        }

        private void ClearSearchTabData()
        {
            this.m_search_location_combo.SelectedIndex = 0;
            this.m_search_chemical_textbox.Text = "";
            this.m_search_cas_textbox.Clear();
            this.m_quickview_barcode_textbox.Clear();
            this.m_search_result_label.Content = "";
            ShowQuickData(new InventoryItem());
        }

        private void ClearImportTabData()
        {
            m_import_output.Clear();
            m_import_file_textbox.Clear();
        }

        /// <summary>
        /// Resets the report, search and import tabs together. It is used before switching
        /// databases, restoring and logging out, so no data from the previous session stays on
        /// screen.
        /// </summary>
        private void ClearAllTabData()
        {
            ClearReportTabData();
            ClearSearchTabData();
            ClearImportTabData();
        }

        /// <summary>
        /// When a stock check is active, the confirmed list is rebuilt from stored state: master
        /// items with InventoryStatus above zero, sorted by location and then barcode, followed by
        /// orphan rows from the database. The date box shows the stored stock-check date. When no
        /// stock check is active, the date box and the confirmed list are cleared.
        /// </summary>
        private void SetUpStockCheckTab()
        {
            var current_stock_check = this.m_db.GetSetting("current_stock_check");
            if (m_is_stock_check_active)
            {
                var orphans = m_db.FetchOrphans();
                this.m_stock_check_date_textbox.Text = current_stock_check;
                this.m_confirmed_inventory.Clear();

                foreach (var item in from i in this.m_inventory orderby i.Location, i.Barcode select i)
                {
                    if (item.InventoryStatus > 0)
                    {
                        m_confirmed_inventory.Add(new StockCheckItem(item));
                    }
                }

                foreach (var orphan in orphans)
                {
                    m_confirmed_inventory.Add(new StockCheckItem(orphan));
                }
            }
            else
            {
                this.m_stock_check_date_textbox.Text = "";
                m_confirmed_inventory.Clear();
            }
            SetStockCheckPopupVisibility();
            m_current_inventory.Clear();

            // The barcode box is enabled only with a location chosen and a stock check running.
            // This is decided before UpdateLocationCombo, which may rebuild the combo and clear
            // the selection.
            m_stock_check_barcode.IsEnabled = (m_stock_check_location_combo.SelectedIndex >= 0 && m_is_stock_check_active);
            UpdateLocationCombo(m_stock_check_location_combo, false, false, -1);
            UpdateStockCheckCurrentInventory();
        }

        /// <summary>
        /// The confirmed-items context menu is offered only while a stock check is active and
        /// something has been confirmed. Hidden, unlike Collapsed, keeps its layout space. Setting
        /// IsOpen to false closes a menu left open from a previous state.
        /// </summary>
        private void SetStockCheckPopupVisibility()
        {
            bool is_visible = this.m_is_stock_check_active && m_confirmed_inventory.Count > 0;
            Trace($"SetStockCheckPopupVisiblilty = {is_visible}: stock_check_active: {m_is_stock_check_active}  found_items: {m_confirmed_inventory.Count}");
            m_stockcheck_context_menu.Visibility = (is_visible ? Visibility.Visible : Visibility.Hidden);
            m_stockcheck_context_menu.IsOpen = false;
        }

        /// <summary>
        /// Brings the location, user and owner combos up to date, then reruns the report for the
        /// current selection so the tab opens with fresh output.
        /// </summary>
        private void SetUpReportTab()
        {
            UpdateLocationCombo(m_report_location_combo, true, true, 0);
            UpdateUserCombo(m_report_user_combo, true, false, 0);
            UpdateOwnerCombo(m_report_owner_combo);
            OnRunReport(this, null);
        }

        private void OnClearSearch(object sender, RoutedEventArgs e)
        {
            ClearSearchTabData();
        }

        /// <summary>
        /// Builds m_search_matches from every filter that has a value, combined with AND. A blank
        /// chemical name, CAS number or barcode does not filter; text matches are case-insensitive
        /// substrings, while a barcode must match in full. The location tag is read with
        /// Convert.ToInt32, and ANY_LOCATION keeps every location.
        /// </summary>
        private void OnSearch(object sender, RoutedEventArgs e)
        {
            string error = "";
            this.m_search_matches.Clear();
            string barcode = m_quickview_barcode_textbox.Text.ToLower().Trim();

            if (!CIMSDB.IsBarcodeValid(barcode, ref error))
            {
                MessageBox.Show(error, "Barcode Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int location_id = -1;
            var selected_combo_item = (m_search_location_combo.SelectedItem as ComboBoxItem);
            if (null != selected_combo_item)
            {                
                location_id = System.Convert.ToInt32(selected_combo_item.Tag);
            }

            string chemical = m_search_chemical_textbox.Text.Trim().ToLower();
            string cas_number = m_search_cas_textbox.Text.Trim().ToLower();
            Regex regex = null;
            // A '*' wildcard becomes ".*" in an anchored regex: "ab*9" gives ^ab.*9$, which
            // matches "ab-009" but not "xab9". Other regex characters in the barcode keep their
            // regex meaning, and a pattern that fails to compile is reported instead of searched.
            if (barcode.Contains('*'))
            {
                string pattern = "^" + barcode.Replace("*", ".*") + "$";
                try
                {
                    regex = new Regex(pattern);
                }
                catch (Exception)
                {
                    MessageBox.Show("The barcode search value is not a valid search expression.", "Search Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            foreach (var item in m_inventory)
            {
                bool include = true;
                if (barcode.Length > 0)
                {
                    if (regex != null)
                    {
                        include = regex.IsMatch(item.Barcode.ToLower());
                    }
                    else
                    {
                        include = barcode == item.Barcode.ToLower().Trim();
                    }
                }
                include = include && (string.IsNullOrEmpty(chemical) || item.ChemicalName.ToLower().Contains(chemical));
                include = include && (string.IsNullOrEmpty(cas_number) || item.CASNumber.ToLower().Contains(cas_number));
                include = include && (location_id == ANY_LOCATION || item.LocationID == location_id);

                if (include)
                {
                    m_search_matches.Add(item);
                }
            }
            m_search_result_cursor = 0;
            if (m_search_matches.Count > 0)
            {
                ShowSearchResult(0);
            }
            else
            {
                this.m_search_result_label.Content = "No inventory items were found that matched your selection criteria.";
                ShowQuickData(new InventoryItem());
            }
        }

        /// <summary>
        /// A barcode scanner ends its input with a newline, and that newline starts the search. CR
        /// and LF are stripped and the text is trimmed. Writing Text back raises this event again,
        /// but the newline is gone by then, so it does not loop. If only whitespace was entered, no
        /// search runs.
        /// </summary>
        private void OnQuickviewTextChanged(object sender, TextChangedEventArgs e)
        {
            var text = m_quickview_barcode_textbox.Text;
            if (text.Contains('\n'))
            {
                // Remove the \n character from the end of the string and trim off white space.
                text = text.Replace("\r", "").Replace("\n", "").Trim();
                m_quickview_barcode_textbox.Text = text;
                if (text.Length > 0)
                {
                    m_quickview_barcode_textbox.SelectionStart = m_quickview_barcode_textbox.Text.Length;
                    m_quickview_barcode_textbox.SelectionLength = 0;
                    OnSearch(sender, e);
                }
            }
        }

        /// <summary>
        /// Focus moves to the barcode box whenever quick view becomes visible, so scanner input
        /// lands there without a click.
        /// </summary>
        private void OnQuickViewVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Trace($"Quick View visibility is {m_quickview_tab.Visibility}");
            if (this.m_quickview_tab.Visibility == Visibility.Visible)
            {
                this.m_quickview_barcode_textbox.Focus();
            }
        }

        /// <summary>
        /// When a cell edit ends on a group whose ChangeStatus is EDITED, it is set to NEW; other
        /// statuses are left unchanged. A row whose item is not a StorageGroup, such as the grid's
        /// placeholder row, is only traced.
        /// </summary>
        private void OnStorageGroupEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var storage_group = e.Row.Item as StorageGroup;
            var is_new = e.Row.IsNewItem;
            if(storage_group != null)
            {
                Trace("Storage group edit ending for \"{0}\" = ChangeStatus = {1}", storage_group.Name, storage_group.ChangeStatus);
                if (storage_group.ChangeStatus == EChangeStatus.EDITED)
                {
                    storage_group.ChangeStatus = EChangeStatus.NEW;
                }
            }
            else
            {
                Trace($"Storage group edit ending - ITEM IS NULL");
            }
        }

        private void OnLocationEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var location = e.Row.Item as StorageLocation;
            var is_new = e.Row.IsNewItem;
            if (location != null)
            {
                Trace("Storage location edit ending for \"{0}\" = ChangeStatus = {1}", location.Name, location.ChangeStatus);
                if (location.ChangeStatus == EChangeStatus.EDITED)
                {
                    location.ChangeStatus = EChangeStatus.NEW;
                }
            }
            else
            {
                Trace($"Storage location edit ending - ITEM IS NULL");
            }
        }

        /// <summary>
        /// Owners carry an IsModified flag instead of a ChangeStatus. Setting it here is what makes
        /// SaveSettings write the edited owner.
        /// </summary>
        private void OnOwnerCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var owner = e.Row.Item as Owner;
            var is_new = e.Row.IsNewItem;
            if (owner != null)
            {
                Trace("Owner edit ending for \"{0}\"", owner.Name);
                owner.IsModified = true;
            }
        }

        private void OnInventoryEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var item = e.Row.Item as InventoryItem;
            if (item != null)
            {
                Trace("Inventory item edit ending for \"{0}\" - ChangeStatus = {1}", item.Barcode, item.ChangeStatus);
                if (item.ChangeStatus == EChangeStatus.EDITED)
                {
                    item.ChangeStatus = EChangeStatus.NEW;
                }
            }
        }

        /// <summary>
        /// Restores the saved main-window position. It is skipped on first run, when the
        /// constructor has centered the window instead.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if(this.m_config_data != null)
            {
                this.m_config_data.MainWindow.PositionWindow(this);
            }
        }
        /// <summary>
        /// Pending grid and settings edits are saved on close, but errors gathered here are not
        /// shown. The timer is stopped. The config is created with both window positions if none
        /// was loaded, and the main window's current position is written to config.json so the next
        /// start puts it back.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            var errors = new List<string>();
            SaveSettings(errors);
            SaveInventoryItems(errors);

            if (m_timer != null)
            {
                m_timer.Stop();
            }

            if (null == m_config_data)
            {
                m_config_data = new ConfigData();
                m_config_data.MainWindow = new WindowPosition();
                m_config_data.EditDialog = new WindowPosition();
            }
            m_config_data.MainWindow.UpdateFrom(this);

            var config_json = JsonConvert.SerializeObject(m_config_data);
            File.WriteAllText(m_config_file, config_json);
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            var item = e.Row.Item as InventoryItem;
            if (item != null)
            {
                Trace("Inventory row edit ending for \"{0}\" - ChangeStatus = {1}", item.Barcode, item.ChangeStatus);
                if(item.ChangeStatus == EChangeStatus.EDITED)
                {
                    item.ChangeStatus = EChangeStatus.NEW;
                }
            }
        }

        /// <summary>
        /// Creates an item, optionally copying descriptive fields from a template. When
        /// copy_inventory_information is set, as for orphans turned into real items, the barcode,
        /// stock-check status and location are also copied, and the last inventory date comes from
        /// the stock-check date box, or now if that text does not parse. After the dialog, a
        /// barcode already in the database is refused; otherwise the item is written and the
        /// inventory is reloaded. Returns whether an item was saved.
        /// </summary>
        private bool CreateNewInventoryItem(InventoryItem template = null, bool copy_inventory_information = false)
        {
            bool new_item_saved = false;
            InventoryItem new_item = new InventoryItem();
            if(template != null)
            {
                new_item.InitializeFrom(template);
                if(copy_inventory_information)
                {
                    new_item.Barcode = template.Barcode;
                    new_item.InventoryStatus = template.InventoryStatus;
                    new_item.StockCheckLocation = template.StockCheckLocation;
                    DateTime current_date = DateTime.Now;
                    if(DateTime.TryParse(m_stock_check_date_textbox.Text, out current_date))
                    {
                        new_item.LastInventoryDate = current_date;
                    }
                    else
                    {
                        new_item.LastInventoryDate = DateTime.Now;
                    }
                }
            }
            // DateIn is stored as text in yyyy-MM-dd form, the same format the Duplicate command
            // uses.
            new_item.DateIn = DateTime.Now.ToString("yyyy-MM-dd");
            if (EditInventoryItem(new_item, true))
            {
                var old_item = this.m_db.FindByBarcode(new_item.Barcode);
                if (old_item != null)
                {
                    string message = $"Barcode \"{new_item.Barcode}\" is already assigned to another item";
                    if(!string.IsNullOrWhiteSpace(old_item.Location))
                    {
                        message = $"{message} at location {old_item.Location}.";
                    }
                    MessageBox.Show(message, "Duplicate Barcode", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // ReadInventory replaces the collection's contents with freshly read rows
                    // right after this Add, so this object ends up replaced by the row just
                    // written.
                    m_inventory.Add(new_item);
                    new_item.UpdateDatabase(this.m_db);
                    m_db.LogActivity("New Inventory item added: {0}", new_item.Barcode);
                    ReadInventory();
                    this.m_inventory_grid.Items.Refresh();
                    this.m_view_grid.Items.Refresh();
                    new_item_saved = true;
                }
            }

            return new_item_saved;
        }

        /// <summary>
        /// The target grid comes from the menu item's Tag ("view" means the read-only grid) and the
        /// action from its Header text, so the headers set in XAML and in OpenDatabaseAndInitialize
        /// must match these strings. New and Add need no selected row; every other action is
        /// reached only when a row is selected.
        /// </summary>
        private void HandleGridContextMenu(object sender, RoutedEventArgs e)
        {
            if(sender is MenuItem)
            {
                bool can_edit = m_current_login.CanEditInventory;
                DataGrid grid = null;
                var menu_item = sender as MenuItem;
                string name = menu_item.Header.ToString();
                if ((menu_item.Tag as string) == "view")
                {
                    grid = this.m_view_grid;
                }
                else
                {
                    grid = this.m_inventory_grid;
                }
                InventoryItem item = (grid.SelectedItem as InventoryItem);
                if (name == "New" || name == "Add")
                {
                    CreateNewInventoryItem();
                }
                else if (item != null)
                {
                    string barcode = item.Barcode;
                    Trace("Menu {0} selected on {1}", name, item.Barcode);
                    if (name == "View")
                    {
                        // The dialog receives the login's CanEditInventory flag. View only shows
                        // the item and writes nothing back.
                        EditInventoryItem(item, false);
                    }

                    if(name == "Edit")
                    {
                        if (EditInventoryItem(item, false))
                        {
                            SaveInventoryItemChanges(item);
                        }
                    }

                    // Duplicate builds a fresh item from the selected one, dated today, and
                    // inserts it through SaveInventoryItem. That call rejects a barcode already in
                    // the database, so the user has to change the barcode in the dialog for the
                    // copy to be saved.
                    if (name == "Duplicate")
                    {
                        var duplicate = item;
                        item = new InventoryItem();
                        item.InitializeFrom(duplicate);
                        item.DateIn = DateTime.Now.ToString("yyyy-MM-dd");
                        if (EditInventoryItem(item, true))
                        {
                            SaveInventoryItem(item);
                        }
                    }
                    if (name == "Delete")
                    {
                        DeleteInventoryItem(item);
                    }
                    // Undo Delete restores the most recently deleted item from the stack, not the
                    // selected row, although a row must be selected for this branch to run.
                    if (name == "Undo Delete")
                    {
                        UndeleteInventoryItem();
                    }
                    if (name == "View SDS")
                    {
                        ShowSDSFile(item.MSDS);
                    }
                }
                else
                {
                    Trace($"Menu {name} selected on undefined item");
                }
            }
        }

        /// <summary>
        /// The item is pushed onto the undo stack before it is deleted from the database, removed
        /// from the collection, and reloaded. Cancelling the confirmation changes nothing.
        /// </summary>
        private void DeleteInventoryItem(InventoryItem item)
        {
            if (MessageBox.Show($"Delete inventory item {item.Barcode}?", "Delete Inventory Item", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                m_deleted_inventory_items.Push(item);

                item.Delete(this.m_db);
                m_inventory.Remove(item);
                ReadInventory();
                m_inventory_grid.Items.Refresh();
                this.m_view_grid.Items.Refresh();
                m_undelete_inventory_menu_item.IsEnabled = true;
            }
        }

        /// <summary>
        /// Pops the latest deleted item and inserts it as new. If its barcode has been reused
        /// since, SaveInventoryItem refuses it, and the popped item is not pushed back.
        /// </summary>
        private void UndeleteInventoryItem()
        {
            if (m_deleted_inventory_items.Count > 0)
            {
                var item = m_deleted_inventory_items.Pop();
                // We're clearing the ID because we want to insert the item at a new place
                // in the database's rowid order.
                item.InventoryID = 0;
                SaveInventoryItem(item);
                int count = m_deleted_inventory_items.Count;
                m_undelete_inventory_menu_item.IsEnabled = (m_deleted_inventory_items.Count > 0);
            }
        }

        /// <summary>
        /// Insert path for new items: any existing row with the same barcode blocks the insert and
        /// is reported together with that row's location. On success the item is written, logged
        /// and the inventory reloaded. Returns true only when the item was inserted.
        /// </summary>
        private bool SaveInventoryItem(InventoryItem item)
        {
            bool is_unique = false;
            var duplicate_item = this.m_db.FindByBarcode(item.Barcode);
            if (duplicate_item != null)
            {
                string message = $"Barcode \"{item.Barcode}\" is already assigned to another item";
                if (!string.IsNullOrWhiteSpace(duplicate_item.Location))
                {
                    message = $"{message} at location {duplicate_item.Location}.";
                }
                MessageBox.Show(message, "Duplicate Barcode", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                item.UpdateDatabase(this.m_db);
                m_inventory.Add(item);
                this.m_db.LogActivity("Inventory item added: {0}", item.Barcode);
                ReadInventory();
                m_inventory_grid.Items.Refresh();
                this.m_view_grid.Items.Refresh();
                is_unique = true;
            }

            return is_unique;
        }

        /// <summary>
        /// Update path: a barcode counts as a duplicate only if it belongs to a row with a
        /// different InventoryID, so saving an item under its own barcode is allowed. Flags are
        /// rebuilt before writing so the stored flag string matches the individual flags, and the
        /// Flags comparison below sees the current value.
        /// </summary>
        private void SaveInventoryItemChanges(InventoryItem item)
        {
            var duplicate_item = this.m_db.FindByBarcode(item.Barcode);
            if (duplicate_item != null && duplicate_item.InventoryID != item.InventoryID)
            {
                string message = $"Barcode \"{item.Barcode}\" is already assigned to another item";
                if (!string.IsNullOrWhiteSpace(duplicate_item.Location))
                {
                    message = $"{message} at location {duplicate_item.Location}.";
                }
                MessageBox.Show(message, "Duplicate Barcode", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                item.RebuildFlagString();
                item.UpdateDatabase(this.m_db);
                this.m_db.LogActivity("Inventory item updated: {0}", item.Barcode);
                // Each changed field is logged as a separate numbered entry after the update. For
                // example, a new location and a new owner give "(1)    Owner changed..." and "(2)
                // Location changed...", in the order the checks appear below. Without a snapshot,
                // as when the edit did not start through EditInventoryItem, no field-level entries
                // are written.
                if(null != this.m_saved_inventory_item)
                {
                    // Compare fields in original and current item.  Log the changes we find.
                    var old_one = this.m_saved_inventory_item;
                    var new_one = item;
                    var differences = new List<string>();
                    if(old_one.Barcode != new_one.Barcode)
                    {
                        differences.Add($"Barcode changed from \"{old_one.Barcode}\" to \"{new_one.Barcode}\"");
                    }
                    if(old_one.CASNumber != new_one.CASNumber)
                    {
                        differences.Add($"CAS Number changed from \"{old_one.CASNumber}\" to \"{new_one.CASNumber}\"");
                    }
                    if(old_one.ChemicalName != new_one.ChemicalName)
                    {
                        differences.Add($"Chemical name changed from \"{old_one.ChemicalName}\" to \"{new_one.ChemicalName}\"");
                    }
                    if(old_one.State != new_one.State)
                    {
                        differences.Add($"State changed from \"{old_one.State}\" to \"{new_one.State}\"");
                    }
                    if(old_one.ContainerSize != new_one.ContainerSize)
                    {
                        differences.Add($"Container size changed from \"{old_one.ContainerSize}\" to \"{new_one.ContainerSize}\"");
                    }
                    if(old_one.RemainingQuantity != new_one.RemainingQuantity)
                    {
                        differences.Add($"Remaining quantity changed from \"{old_one.RemainingQuantity}\" to \"{new_one.RemainingQuantity}\"");
                    }
                    if(old_one.Units != new_one.Units)
                    {
                        differences.Add($"Units changed from \"{old_one.Units}\" to \"{new_one.Units}\"");
                    }
                    if(old_one.ExpirationDate != new_one.ExpirationDate)
                    {
                        differences.Add($"Expiration date changed from \"{old_one.ExpirationDate}\" to \"{new_one.ExpirationDate}\"");
                    }
                    if(old_one.MSDS != new_one.MSDS)
                    {
                        differences.Add($"MSDS changed from \"{old_one.MSDS}\" to \"{new_one.MSDS}\"");
                    }
                    if(old_one.Owner != new_one.Owner)
                    {
                        differences.Add($"Owner changed from \"{old_one.Owner}\" to \"{new_one.Owner}\"");
                    }
                    if(old_one.Location != new_one.Location)
                    {
                        differences.Add($"Location changed from \"{old_one.Location}\" to \"{new_one.Location}\"");
                    }
                    if(old_one.StorageGroupName != new_one.StorageGroupName)
                    {
                        differences.Add($"StorageGroup changed from \"{old_one.StorageGroupName}\" to \"{new_one.StorageGroupName}\"");
                    }
                    if(old_one.Flags != new_one.Flags)
                    {
                        differences.Add($"Flags changed from \"{old_one.Flags}\" to \"{new_one.Flags}\"");
                    }

                    // Log what we found.
                    int display_count = 0;
                    foreach(var difference in differences)
                    {
                        this.m_db.LogActivity("({0})    {1}", ++display_count, difference);
                    }
                }
                ReadInventory();
                m_inventory_grid.Items.Refresh();
                this.m_view_grid.Items.Refresh();
                m_saved_inventory_item = null;
            }
        }

        /// <summary>
        /// With no row selected the item is null, EditInventoryItem returns false, and nothing is
        /// saved.
        /// </summary>
        private void OnViewGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            InventoryItem item = (this.m_view_grid.SelectedItem as InventoryItem);
            if (EditInventoryItem(item, false))
            {
                SaveInventoryItemChanges(item);
            }
        }

        private void OnAddUser(object sender, RoutedEventArgs e)
        {
            CreateNewUser(null);
        }

        /// <summary>
        /// The tag comes from whichever toolbar Image or Label was clicked. Any other sender leaves
        /// it null, which SelectTab ignores.
        /// </summary>
        private void OnIconClick(object sender, MouseButtonEventArgs e)
        {
            string tag = null;
            if(sender is Image)
            {
                tag = ((sender as Image).Tag.ToString());
            }
            if(sender is Label)
            {
                tag = ((sender as Label).Tag.ToString());
            }
            SelectTab(tag);
        }

        /// <summary>
        /// If a stock check date is stored and parses, the user chooses: Yes resets all stock-check
        /// state in the database and starts fresh with today's date; No keeps the recorded progress
        /// but restamps the check with today's date; Cancel leaves everything unchanged. A stored
        /// value that does not parse is treated as no stock check, so a blank date box below starts
        /// a fresh reset one.
        /// </summary>
        private void OnStartStockCheck(object sender, RoutedEventArgs e)
        {
            var current_stock_check = this.m_db.GetSetting("current_stock_check");

            // If a stock check has already been started, find out if this is a new stock check or an old one that we are 
            // continuing.
            if (!string.IsNullOrWhiteSpace(current_stock_check))
            {
                DateTime dt = DateTime.MinValue;
                // Parsing the date/time is a good way to insure that this value is not corrupted.
                if (DateTime.TryParse(current_stock_check, out dt))
                {
                    var result = MessageBox.Show("Do you want to start a new stock check?", "Stock Check", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                    if (result == MessageBoxResult.Yes)
                    {
                        this.m_db.ResetStockCheck();
                        this.m_stock_check_date_textbox.Text = $"{DateTime.Now:yyyy-MM-dd}";
                        this.m_confirmed_inventory.Clear();
                        Refresh();
                    }
                    else
                    {
                        this.m_stock_check_date_textbox.Text = $"{DateTime.Now:yyyy-MM-dd}";
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(this.m_stock_check_date_textbox.Text))
            {
                this.m_stock_check_date_textbox.Text = $"{DateTime.Now:yyyy-MM-dd}";
                this.m_db.ResetStockCheck();
            }

            // The active flag and the date are stored in the database, so a restart or another
            // session picks up the same stock check. The current list is filled from the selected
            // location. The confirmed list is emptied here in every case, and SetUpStockCheckTab
            // rebuilds it from stored statuses the next time the tab is selected.
            this.m_current_inventory.Clear();
            this.m_db.SetSetting("stock_check_active", "true");
            this.m_is_stock_check_active = true;
            SetStockCheckPopupVisibility();
            this.m_db.SetSetting("current_stock_check", this.m_stock_check_date_textbox.Text);
            ComboBoxItem combo_item = this.m_stock_check_location_combo.SelectedItem as ComboBoxItem;
            if (combo_item != null)
            {
                int location_id = (int)combo_item.Tag;
                UpdateStockCheckCurrentInventory(location_id);
            }
            m_stock_check_barcode.IsEnabled = (combo_item != null);
            m_confirmed_inventory.Clear();
        }

        /// <summary>
        /// Acts only once the scanner's trailing newline arrives. The location recorded for a scan
        /// is the combo's displayed name, not its ID. A barcode among the current location's
        /// unconfirmed items becomes status 1 (found), is written to the database, and moves to the
        /// confirmed list. Its master copy is marked found so it does not come back into the
        /// current list.
        /// </summary>
        private void OnStockCheckBarcodeChanged(object sender, TextChangedEventArgs e)
        {
            var barcode = this.m_stock_check_barcode.Text;
            var stock_check_location = this.m_stock_check_location_combo.Text;
            string error = null;
            if (barcode.Contains('\n'))
            {
                barcode = barcode.Trim();
                if (!CIMSDB.IsBarcodeValid(barcode, ref error))
                {
                    MessageBox.Show(error, "Barcode Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var match_text = barcode.ToLower();
                m_stock_check_barcode.Text = "";
                var match = m_current_inventory.FirstOrDefault(x => x.Barcode.ToLower() == match_text);
                if (match != null)
                {
                    // Found it.
                    Trace("Found " + barcode, 0);
                    var copy = new StockCheckItem(match);
                    copy.Status = 1;
                    copy.StockCheckLocation = stock_check_location;
                    copy.UpdateDatabase(this.m_db);
                    m_current_inventory.Remove(match);
                    UpdateConfirmedInventory(copy);
                    var master_copy = m_inventory.FirstOrDefault(x => x.InventoryID == match.InventoryID);
                    if (master_copy != null)
                    {
                        master_copy.InventoryStatus = 1;
                    }
                }
                else
                {
                    // We didn't find it - or there was another problem.
                    var was_already_verified = m_confirmed_inventory.FirstOrDefault(x => x.Barcode.ToLower() == match_text);
                    if(was_already_verified != null && was_already_verified.StockCheckLocation == stock_check_location)
                    {
                        return;
                    }
                    string status_message = $"There is no record of barcode \"{barcode}\" in the system.";
                    // A barcode known elsewhere in the inventory becomes status 3 (seen at another
                    // location) with this scan's location. A barcode unknown everywhere becomes an
                    // orphan row, shown with status 2. Either way an explanation stays in the
                    // status bar for 8 seconds.
                    var did_see_in_another_location = m_inventory.FirstOrDefault(x => x.Barcode.ToLower() == match_text);
                    if(did_see_in_another_location != null)
                    {
                        status_message = $"This item ({barcode}) is was previously logged in at another location: {did_see_in_another_location.Location}.";
                        var possible_partial_match = new StockCheckItem(did_see_in_another_location);
                        possible_partial_match.Status = 3;
                        possible_partial_match.StockCheckLocation = stock_check_location;
                        possible_partial_match.UpdateDatabase(this.m_db);
                        UpdateConfirmedInventory(possible_partial_match);
                        SetStatusText(8000, status_message);
                    }
                    else
                    {
                        var orphan = m_db.CreateOrphan(barcode, stock_check_location);
                        match = new StockCheckItem(orphan);
                        UpdateConfirmedInventory(match);
                        SetStatusText(8000, status_message);
                    }
                }
                SetStockCheckPopupVisibility();
            }
        }

        /// <summary>
        /// Edits the selected login through the setup dialog. An admin may not change their own
        /// role, and the refusal shows role names through m_roles. A blank password field keeps the
        /// stored hash; otherwise the new password is hashed with SHAHelper.Encode. The login is
        /// then written with Update.
        /// </summary>
        private void OnLoginDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Login selected_login = m_user_grid.SelectedItem as Login;
            if (selected_login != null)
            {
                var old_pw = selected_login.PasswordHash;
                var dlg = new SetupDialog(selected_login, "Please edit fields as needed and click the Save button to save your changes.");

                if (true == dlg.ShowDialog())
                {
                    if (selected_login.LoginName == this.m_current_login.LoginName &&
                        dlg.Role != this.m_current_login.Role &&
                        this.m_current_login.Role == "admin")
                    {
                        string old_role = m_roles[m_current_login.Role];
                        string new_role = m_roles[dlg.Role];
                        ShowErrorMessage("Update User", "Changing your own Role from {0} to {1} is not allowed.", old_role, new_role);
                        return;
                    }

                    selected_login.Name = dlg.OwnerName;
                    selected_login.LoginName = dlg.Login;
                    selected_login.Role = dlg.Role;
                    if (string.IsNullOrWhiteSpace(dlg.Password))
                    {
                        selected_login.PasswordHash = old_pw;
                    }
                    else
                    {
                        selected_login.PasswordHash = SHAHelper.Encode(dlg.Password);
                    }

                    selected_login.Update(this.m_db);
                    MessageBox.Show("Your changes have been saved.", "Update Login", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Owner names must be unique according to the cached owner list. A new name is stored,
        /// logged, and the bound collection rebuilt from the cache; a duplicate gets an information
        /// box and nothing is written.
        /// </summary>
        private void AddOwner(object sender, RoutedEventArgs e)
        {
            var dlg = new OwnerDialog();

            if (true == dlg.ShowDialog())
            {
                var name = dlg.OwnerName;

                if (null == Common.Owner.FindByName(name))
                {
                    Common.Owner.Add(name, this.m_db);
                    m_db.LogActivity("Owner \"{0}\" added", name);
                    m_owners.Clear();
                    Common.Owner.All().ForEach(x => m_owners.Add(x));
                }
                else
                {
                    MessageBox.Show("Owner '" + name + "' is already defined.", "Add Owner", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// A name that already exists is silently ignored here, unlike AddOwner, which reports it.
        /// </summary>
        private void AddStorageLocation(object sender, RoutedEventArgs e)
        {
            var dlg = new AskDialog("New Storage Location", "Location:");

            if(true == dlg.ShowDialog())
            {
                var name = dlg.Response;
                if (null == StorageLocation.FindByName(name))
                {
                    StorageLocation.Add(name, this.m_db);
                    m_db.LogActivity("Storage location \"{0}\" added", name);
                    m_storage_locations.Clear();
                    StorageLocation.All().ForEach(x => m_storage_locations.Add(x));
                }
            }
        }

        private void AddStorageGroup(object sender, RoutedEventArgs e)
        {
            var dlg = new AskDialog("New Storage Group", "Storage group:");

            if(true == dlg.ShowDialog())
            {
                var name = dlg.Response;
                if (null == StorageGroup.FindByName(name))
                {
                    StorageGroup.Add(name, this.m_db);
                    m_storage_groups.Clear();
                    StorageGroup.All().ForEach(x => m_storage_groups.Add(x));
                    m_db.LogActivity("Storage group \"{0}\" added", name);
                }
            }
        }

        /// <summary>
        /// Only fills the path box; nothing is imported until OnImport runs.
        /// </summary>
        private void OnSelectImportFile(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();

            dlg.RestoreDirectory = true;
            dlg.Filter = "Excel Files (*.xls, *.xlsx)|*.xls;*.xlsx|Database Files (*.db)|*.db|All Files (*.*)|*.*";

            if (true == dlg.ShowDialog())
            {
                m_import_file_textbox.Text = dlg.FileName;
            }
        }
        
        private void OnImport(object sender, RoutedEventArgs e)
        {
            var filename = m_import_file_textbox.Text.Trim();
            try
            {
                if (File.Exists(filename))
                {
                    // A backup is always taken before importing, and its file name is shown
                    // afterwards so the import can be undone with Restore. Without a backup
                    // nothing is imported.
                    this.m_import_backup_filename = BackUpDatabase(false, "Automatic backup prior to import", true);
                    if (this.m_import_backup_filename == null)
                    {
                        return;
                    }
                    this.m_import_backup_time = DateTime.Now;
                    // The extension is compared in lower case, so ".DB" also picks the database
                    // importer; every other extension goes to the spreadsheet importer. Each
                    // importer writes into m_db and reports progress through LogImportMessage.
                    // WaitCursor is disposed at the end of the using block even when Import
                    // throws.
                    if (filename.ToLower().EndsWith(".db"))
                    {
                        this.m_db.LogActivity("Importing database \"{0}\"", filename);
                        var importer = new ImportLib.DatabaseImporter(filename, this.m_db, LogImportMessage);
                        using(var wait_cursor = new WaitCursor())
                        {
                            importer.Import();
                        }
                    }
                    else
                    {
                        this.m_db.LogActivity("Importing spreadsheet \"{0}\"", filename);
                        var importer = new ImportLib.SpreadsheetImporter(filename, this.m_db, LogImportMessage);
                        using(var wait_cursor = new WaitCursor())
                        {
                            importer.Import();
                        }
                    }

                    // Refresh reloads every bound list, so imported rows, locations and owners
                    // appear at once. The message names only the backup file, not its folder.
                    Refresh();
                    ShowInfoMessage("Import", "Import Complete.  A backup of the database before import was saved in \"{0}\".", Path.GetFileName(this.m_import_backup_filename));
                }
                else
                {
                    MessageBox.Show("Unable to read \"" + filename + "\"", "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Import failures, including ones thrown by the backup, are reported with the
                // innermost exception's message. A failure partway through can leave some rows
                // already imported.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                MessageBox.Show(ex.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnClearImportLog(object sender, RoutedEventArgs e)
        {
            ClearImportTabData();
        }

        /// <summary>
        /// The description typed by the user goes into the backup's .txt note. The connection is
        /// reopened afterwards so work can go on.
        /// </summary>
        private void OnBackupDatabase(object sender, RoutedEventArgs e)
        {
            // Ask user for a short description of this backup.
            var dlg = new AskDialog("Database Backup", "Description", default_value:"User selected backup");
            if(true == dlg.ShowDialog())
            {
                BackUpDatabase(true, dlg.Response, true);
            }
        }

        /// <summary>
        /// Restoring needs two checks. The current login must be admin here, and the same login
        /// name must be an admin in the backup file, so the user keeps admin access after the
        /// restore. The backup is opened separately and disconnected before the live file is
        /// replaced. The login name's quotes are doubled before it goes into the query.
        /// </summary>
        private void OnRestoreDatabase(object sender, RoutedEventArgs e)
        {
            if(m_current_login.Role != "admin")
            {
                ShowErrorMessage("Restore Database Error", "You must be an administrator to restore this database.");
                return;
            }
            DBRestoreDialog dlg = new DBRestoreDialog(m_backup_files);
            if(true == dlg.ShowDialog())
            {
                try
                {
                    var backup_file_db = OpenDatabase(dlg.SelectedBackupFile.FullPath);
                    if(backup_file_db != null)
                    {
                        bool is_admin = backup_file_db.RowExists("SELECT * FROM Logins where LoginName = '{0}' and Role = 'admin'", m_current_login.LoginName.Replace("'", "''"));
                        backup_file_db.Disconnect();
                        if (!is_admin)
                        {
                            ShowErrorMessage("Restore Database Error", "You must be an administrator in the database you are restoring from.");
                            return;
                        }
                    }
                    else
                    {
                        ShowErrorMessage("Restore Database Error", "Unable to connect to \"{0}\"", dlg.SelectedBackupFile.Name);
                        return;
                    }

                    // At this point, we know that the user is an admin, so lets go ahead and restore
                    // the database.

                    var backup_file = dlg.SelectedBackupFile;
                    // The prompt shows the backup file's creation time as the weekday, yyyy-MM-dd,
                    // and 24-hour HH:mm:ss.
                    if (AskYesNo("Restore Database", $"This operation will reset your database to the state it was in on {backup_file.CreationTime:dddd yyyy-MM-dd} at {backup_file.CreationTime:HH:mm:ss}.  Do you want to continue?"))
                    {
                        RestoreDatabase(backup_file.FullPath, true);
                    }
                }
                catch (Exception ex)
                {
                    ShowExceptionMessage("Restore Database Error", ex);
                    return;
                }
            }
        }

        /// <summary>
        /// Saves the SDS folder straight away, without waiting for SaveSettings. A blank path is
        /// refused, and the changed flag is cleared either way.
        /// </summary>
        private void OnSaveMSDSLocation(object sender, RoutedEventArgs e)
        {
            var path = this.m_setup_msds_textbox.Text.Trim();
            if (path.Length > 0)
            {
                this.SaveSetting("sds_location", path);
                MessageBox.Show("SDS document location saved.", "Save MSDS", MessageBoxButton.OK, MessageBoxImage.Information);
                m_db.LogActivity("SDS document location updated to \"{0}\"", path);
            }
            else
            {
                ShowErrorMessage("SDS Location", "The SDS location cannot be blank.");
            }
            this.m_sds_location_changed = false;
        }

        /// <summary>
        /// Returns the displayed text of the selected item, or null when nothing is selected or the
        /// item is not a ComboBoxItem.
        /// </summary>
        private string GetComboSelectedText(ComboBox combo_box)
        {
            var combo_item = combo_box.SelectedItem as ComboBoxItem;
            if (combo_item != null)
            {
                return combo_item.Content.ToString();
            }
            return null;
        }

        /// <summary>
        /// Runs the report whose Tag is selected. The location, owner and user filters are passed
        /// as their displayed texts under the keys "location", "owner" and "user", so "Any" and
        /// "None" arrive as literal text. Values from combos hidden for this report are passed as
        /// well. Any exception is shown in a plain message box.
        /// </summary>
        private void OnRunReport(object sender, RoutedEventArgs e)
        {
            try
            {
                var combo_item = this.m_report_combo.SelectedItem as ComboBoxItem;
                if (combo_item != null && combo_item.Tag != null)
                {
                    var names_and_values = new Dictionary<string, string>();

                    string selection = GetComboSelectedText(m_report_location_combo);
                    if (selection != null)
                    {
                        names_and_values["location"] = selection;
                    }

                    selection = GetComboSelectedText(m_report_owner_combo);
                    if (selection != null)
                    {
                        names_and_values["owner"] = selection;
                    }

                    selection = GetComboSelectedText(m_report_user_combo);
                        if (selection != null)
                    {
                        names_and_values["user"] = selection;
                    }

                    m_report_definitions.RunReport(combo_item.Tag.ToString(), names_and_values, this.m_html_view, this.m_db);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        private void OnResetReport(object sender, RoutedEventArgs e)
        {
            ClearReportTabData();
        }

        /// <summary>
        /// Blanks the report's HTML view by navigating it to an empty page.
        /// </summary>
        private void ClearReportOutput()
        {
            m_html_view.NavigateToString("<html><body></body></html>");
        }

        /// <summary>
        /// Shows each filter combo and its label only when the selected report's Widgets list
        /// contains its key. The placeholder item, or a tag with no definition, hides all six.
        /// </summary>
        private void SelectReportWidgets()
        {
            try
            {
                ReportDefinition report_definition = null;
                var combo_item = this.m_report_combo.SelectedItem as ComboBoxItem;
                if (combo_item != null && combo_item.Tag != null)
                {
                    // Remove unneeded widgets for the selected definition.
                    var report_tag = combo_item.Tag.ToString();
                    report_definition = m_report_definitions.FindReport(report_tag);
                }
                if (report_definition != null)
                {
                    m_report_location_combo.Visibility = report_definition.Widgets.Contains("location") ? Visibility.Visible : Visibility.Collapsed;
                    m_report_location_label.Visibility = report_definition.Widgets.Contains("location") ? Visibility.Visible : Visibility.Collapsed;
                    m_report_owner_combo.Visibility = report_definition.Widgets.Contains("owner") ? Visibility.Visible : Visibility.Collapsed;
                    m_report_owner_label.Visibility = report_definition.Widgets.Contains("owner") ? Visibility.Visible : Visibility.Collapsed;
                    m_report_user_combo.Visibility = report_definition.Widgets.Contains("user") ? Visibility.Visible : Visibility.Collapsed;
                    m_report_user_label.Visibility = report_definition.Widgets.Contains("user") ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    m_report_location_combo.Visibility = Visibility.Collapsed;
                    m_report_location_label.Visibility = Visibility.Collapsed;
                    m_report_owner_combo.Visibility = Visibility.Collapsed;
                    m_report_owner_label.Visibility = Visibility.Collapsed;
                    m_report_user_combo.Visibility = Visibility.Collapsed;
                    m_report_user_label.Visibility = Visibility.Collapsed;
                }
            }
            catch(Exception ex) 
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Selection changes also fire while combos are reset during database switches, when m_db
        /// is null or disconnected, so nothing runs then. Choosing the placeholder clears the
        /// output instead of running a report.
        /// </summary>
        private void OnReportSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.m_db != null && this.m_db.IsConnected)
            {
                SelectReportWidgets();
                if (this.m_report_combo.SelectedIndex > 0)
                {
                    OnRunReport(sender, null);
                }
                else
                {
                    ClearReportOutput();
                }
            }
        }

        /// <summary>
        /// The manual is looked up in the directory that was current when InitializeApplication
        /// last ran, and opened with its default viewer.
        /// </summary>
        private void OnShowUserManual(object sender, RoutedEventArgs e)
        {
            var manual_path = Path.Combine(this.m_application_directory, "CIMS_Manual.pdf");
            if (File.Exists(manual_path))
            {
                System.Diagnostics.Process.Start(manual_path);
            }
            else
            {
                MessageBox.Show("Unable to find User Manual PDF file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            AboutBox dlg = new AboutBox();
            BuildInformation info = new BuildInformation();
            dlg.SetBuildInformation($"Version {info.VersionString} {info.BuildDate.ToShortDateString()}");
            dlg.ShowDialog();
        }

        private void OnShowPreviousSearchResult(object sender, RoutedEventArgs e)
        {
            ShowSearchResult(m_search_result_cursor - 1);
        }

        private void OnShowNextSearchResult(object sender, RoutedEventArgs e)
        {
            ShowSearchResult(this.m_search_result_cursor + 1);
        }

        /// <summary>
        /// Reloads the unconfirmed list for the newly chosen location. Scanning is enabled only
        /// while a stock check is active and a location is selected.
        /// </summary>
        private void OnStockCheckLocationChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo_item = this.m_stock_check_location_combo.SelectedItem as ComboBoxItem;
            if (null != combo_item)
            {
                int location_id = (int)combo_item.Tag;
                UpdateStockCheckCurrentInventory(location_id);
            }
            m_stock_check_barcode.IsEnabled = m_is_stock_check_active && null != combo_item;
        }

        /// <summary>
        /// Starts 20 years ahead so OnTimer leaves the initial status text alone until
        /// SetStatusText sets a real deadline.
        /// </summary>
        private DateTime m_status_reset_time = DateTime.Now.AddYears(20);

        /// <summary>
        /// Once the deadline passes, SetStatusText(0, ...) shows "Ready" and pushes the deadline 20
        /// years ahead again, so "Ready" is set once, not on every tick.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            if (DateTime.Now >= m_status_reset_time)
            {
                SetStatusText(0, "Ready");
            }
        }

        /// <summary>
        /// Logging out clears the tabs, disconnects, and runs the normal open-and-login sequence on
        /// the same file. Cancelling the new login closes the window.
        /// </summary>
        private void OnLogOut(object sender, RoutedEventArgs e)
        {
            ClearAllTabData();
            SelectTab("quickview");
            this.m_db.Disconnect();
            OpenDatabaseAndInitialize(false);

        }

        /// <summary>
        /// The file name is read back from the quick-view SDS label, which ShowQuickData fills from
        /// the item's MSDS field.
        /// </summary>
        private void OnShowQuickviewSDS(object sender, MouseButtonEventArgs e)
        {
            var filename = Convert.ToString(m_quickview_msds.Content).Trim();
            if (!string.IsNullOrEmpty(filename))
            {
                ShowSDSFile(filename);
            }
        }

        private void OnResetWindowZoom(object sender, RoutedEventArgs e)
        {
            // A value of 1.0 is no zoom, assuming the slider scales the window content.
            m_zoom_slider.Value = 1.0;
        }

        /// <summary>
        /// Acts on the selected confirmed stock-check entry, and only for logins with
        /// CanStockCheck. The menu item's Tag chooses the action. "update" fixes an entry: status 3
        /// (seen elsewhere) takes the scanned location after confirmation, and status 2 (orphan) is
        /// turned into a real inventory item. "delete" undoes the confirmation.
        /// </summary>
        private void HandleConfirmedInventoryContextMenu(object sender, RoutedEventArgs e)
        {
            if(m_stockcheck_found_grid.Items.Count == 0)
            {
                return;
            }
            if (sender is MenuItem && m_current_login.CanStockCheck)
            {
                var menu_item = sender as MenuItem;
                string name = menu_item.Header.ToString();

                var stock_check_item = this.m_stockcheck_found_grid.SelectedItem as StockCheckItem;
                if (null == stock_check_item)
                {
                    MessageBox.Show("Please select an item from the list.", "Stock Check", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else
                {
                    var tag = menu_item.Tag as string;
                    if(tag == "update")
                    {
                        // Inventory item was seen in another location - so we're going to update the location.
                        if (stock_check_item.Status == 3 && MessageBox.Show($"Update location for \"{stock_check_item.Barcode}\"?", "Update Stock Check Item", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            // The entry is marked found and written with the scanned location,
                            // then the master inventory is reloaded so the grids and later scans
                            // see the new location.
                            stock_check_item.Status = 1; 
                            this.m_db.LogActivity("Location of item \"{0}\" ({1}) changed from {2} to {3}", stock_check_item.Barcode, stock_check_item.Chemical, stock_check_item.Location, stock_check_item.StockCheckLocation);
                            stock_check_item.UpdateDatabase(this.m_db, true);
                            ReadInventory();
                            UpdateConfirmedInventory(stock_check_item);
                        }

                        // Previously uninventoried item has been checked.  Allow user to enter details.
                        if (stock_check_item.Status == 2)
                        {
                            stock_check_item.Status = 1;
                            var item = stock_check_item.GetInventoryItem();
                            item.StockCheckLocation = stock_check_item.Location;
                            if (CreateNewInventoryItem(item, copy_inventory_information: true))
                            {
                                var master_copy = m_inventory.FirstOrDefault(x => x.Barcode == stock_check_item.Barcode);
                                if (null != master_copy)
                                {
                                    var converted = new StockCheckItem(master_copy);
                                    converted.StockCheckLocation = stock_check_item.StockCheckLocation;
                                    this.m_db.DeleteOrphan(stock_check_item.Barcode);
                                    UpdateConfirmedInventory(converted);
                                }
                            }
                            else
                            {
                                stock_check_item.StockCheckLocation = "";
                                // We need to update the inventory item too, because we are exporting it to the database.
                                item.StockCheckLocation = "";
                                stock_check_item.Status = 2;
                                this.m_stockcheck_found_grid.Items.Refresh();
                            }
                        }
                    }
                    else
                    {
                        if (tag == "delete")
                        {
                            if (MessageBox.Show($"Remove \"{stock_check_item.Barcode}\" from the list of confirmed stock check items?", "Remove Stock Check Item", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                // Resets the entry's stock-check state in the database and
                                // recomputes the current list, so the item can show up as
                                // unconfirmed at its location again.
                                stock_check_item.Reset(this.m_db);
                                m_confirmed_inventory.Remove(stock_check_item);
                                UpdateStockCheckCurrentInventory();
                            }

                        }
                    }
                }
                SetStockCheckPopupVisibility();
            }
        }

        /// <summary>
        /// After confirmation, the connection is closed and dropped and the tabs are cleared, so
        /// nothing refers to the old file while it is backed up and deleted.
        /// </summary>
        private void OnNewDatabase(object sender, RoutedEventArgs e)
        {
            if(AskYesNo("New Database", "Are you sure you want to delete your existing database and create a new one?"))
            {
                try
                {
                    this.m_db.Disconnect();
                    this.m_db = null;
                    ClearAllTabData();
                    SelectTab("quickview");

                    // The existing database is backed up before it is deleted; without a backup it
                    // is kept and opened again. After deletion,
                    // InitializeApplication recreates the file from template.db and runs
                    // first-user setup because no logins remain.
                    if (BackUpDatabase(false, "Prior to New Database operation", false) == null)
                    {
                        OpenDatabaseAndInitialize(false);
                        return;
                    }
                    try
                    {
                        // The next function will delete the database and initialize a new one.
                        File.Delete(this.m_database_file);
                        InitializeApplication();
                        Refresh();
                    }
                    catch (Exception ex)
                    {
                        while (ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                        }
                        // If deleting or reinitializing fails, InitializeApplication runs again.
                        // If the old file is still there, it is reopened, hence the prompt to log
                        // in.
                        ShowErrorMessage("New Database Exception", "{0}\r\nPlease log in to return to the previous database state.", ex.Message);
                        InitializeApplication();
                        Refresh();
                    }
                }
                catch (Exception ex)
                {
                    ShowExceptionMessage("New Database Error", ex);
                }
            }
        }

        /// <summary>
        /// The chosen path contains a folder, so InitializeApplication uses it as given and opens
        /// it, asking for a login. Cancelling that login closes the window.
        /// </summary>
        private void OnOpenDatabase(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();

            dlg.RestoreDirectory = true;
            dlg.Filter = "Database Files (*.db)|*.db|All Files (*.*)|*.*";

            if (true == dlg.ShowDialog())
            {
                // User selected a new database file.  Close the existing connection.
                this.m_db.Disconnect();
                this.m_db = null;
                ClearAllTabData();
                SelectTab("quickview");

                // Open the new database.
                InitializeApplication(dlg.FileName);
                this.m_import_output.Clear();
            }
        }

        /// <summary>
        /// Writes one item as a spreadsheet row starting at column 1. The 26 fields must stay in
        /// the same order as the 26 header cells in OnExportToExcel. The MSDS field is not
        /// exported.
        /// </summary>
        private void ExportInventoryItem(InventoryItem item, Exporter exporter, int row)
        {
            int column = 1;
            exporter.SetCellValue(row, column++, item.Barcode);
            exporter.SetCellValue(row, column++, item.Location);
            exporter.SetCellValue(row, column++, item.Owner);
            exporter.SetCellValue(row, column++, item.DateIn);
            exporter.SetCellValue(row, column++, item.ExpirationDate);
            exporter.SetCellValue(row, column++, item.ChemicalName);
            exporter.SetCellValue(row, column++, item.CASNumber);
            exporter.SetCellValue(row, column++, item.StorageGroupName);
            exporter.SetCellValue(row, column++, item.ContainerSize);
            exporter.SetCellValue(row, column++, item.RemainingQuantity);
            exporter.SetCellValue(row, column++, item.Units);
            exporter.SetCellValue(row, column++, item.State);
            exporter.SetCellValue(row, column++, item.CWC);
            exporter.SetCellValue(row, column++, item.Theft);
            exporter.SetCellValue(row, column++, item.OtherSecurity);
            exporter.SetCellValue(row, column++, item.Carcinogen);
            exporter.SetCellValue(row, column++, item.HealthHazard);
            exporter.SetCellValue(row, column++, item.Irritant);
            exporter.SetCellValue(row, column++, item.AcuteToxicity);
            exporter.SetCellValue(row, column++, item.Corrosive);
            exporter.SetCellValue(row, column++, item.Explosive);
            exporter.SetCellValue(row, column++, item.Flamable);
            exporter.SetCellValue(row, column++, item.Oxidizer);
            exporter.SetCellValue(row, column++, item.CompressedGas);
            exporter.SetCellValue(row, column++, item.OtherHazard);
            exporter.SetCellValue(row, column++, item.Notes);
        }

        /// <summary>
        /// Exports what FetchInventory reads from the database rather than the in-memory grid, so
        /// edits not yet saved are left out. Headers are in row 1 and data starts at row 2; the
        /// row++ in the lambda gives each item the next row. After the headers, column is 27, one
        /// past the last header, and that value goes to FormatHeader. The finished file is opened
        /// with its default application.
        /// </summary>
        private void OnExportToExcel(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog();

            dlg.DefaultExt = ".xlsx";
            dlg.RestoreDirectory = true;
            dlg.Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*";

            if (true == dlg.ShowDialog())
            {
                string filename = dlg.FileName;
                // A duration of 0 keeps "Exporting..." on screen until the completion message
                // replaces it, since the export may take a while.
                SetStatusText(0, "Exporting to {0}", filename);

                var exporter = new Exporter(filename);

                exporter.CreateWorksheet("Inventory");

                var inventory = m_db.FetchInventory();

                int column = 1;
                exporter.SetCellValue(1, column++, "Barcode");
                exporter.SetCellValue(1, column++, "Location");
                exporter.SetCellValue(1, column++, "Owner");
                exporter.SetCellValue(1, column++, "Date In");
                exporter.SetCellValue(1, column++, "Expiration Date");
                exporter.SetCellValue(1, column++, "Chemical Name");
                exporter.SetCellValue(1, column++, "CAS #");
                exporter.SetCellValue(1, column++, "Storage Group");
                exporter.SetCellValue(1, column++, "Container Size");
                exporter.SetCellValue(1, column++, "Remaining Quantity");
                exporter.SetCellValue(1, column++, "Units");
                exporter.SetCellValue(1, column++, "State");

                exporter.SetCellValue(1, column++, "CWC");
                exporter.SetCellValue(1, column++, "Theft");
                exporter.SetCellValue(1, column++, "Other Security");
                exporter.SetCellValue(1, column++, "Carcinogen");
                exporter.SetCellValue(1, column++, "Health Hazard");
                exporter.SetCellValue(1, column++, "Irritant");
                exporter.SetCellValue(1, column++, "Acute Toxicity");
                exporter.SetCellValue(1, column++, "Corrosive");
                exporter.SetCellValue(1, column++, "Explosive");
                exporter.SetCellValue(1, column++, "Flamable");
                exporter.SetCellValue(1, column++, "Oxidizer");
                exporter.SetCellValue(1, column++, "Compressed Gas");
                exporter.SetCellValue(1, column++, "Other Hazard");
                exporter.SetCellValue(1, column++, "Notes");

                exporter.FormatHeader(1, column);

                int row = 2;
                inventory.ForEach(x => ExportInventoryItem(x, exporter, row++));

                exporter.AdjustWidthToContents();

                exporter.Save();

                SetStatusText(2000, "Inventory export complete");

                System.Diagnostics.Process.Start(filename);
            }
        }

        private void OnSelectedTabChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Leaving the settings tab saves pending location, group, owner and SDS edits. Errors
        /// collected here are not shown. A full Refresh runs only when something was written, so
        /// renamed locations and groups show up in the inventory grids.
        /// </summary>
        private void OnSettingsTabUnselected(object sender, RoutedEventArgs e)
        {
            Trace("OnSettingsTabUnselected");
            var errors = new List<string>();
            int saved_count = SaveSettings(errors);
            if( saved_count > 0)
            {
                Refresh();
            }
        }

        private void OnSDSLocationLostFocus(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The link's NavigateUri text is used as the SDS file name and resolved against the SDS
        /// folder by ShowSDSFile.
        /// </summary>
        private void SDSHyperlinkClick(object sender, RoutedEventArgs e)
        {
            if(e.Source is Hyperlink)
            {
                var filename = (e.Source as Hyperlink).NavigateUri.ToString();
                ShowSDSFile(filename);
            }
        }

        /// <summary>
        /// Opens a folder picker that starts at the current textbox path, or at C:\ when the box is
        /// empty. Only the textbox changes; the path is stored later by Save or by SaveSettings.
        /// </summary>
        private void OnBrowseMSDSLocation(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenDialogView();

            var vm = (OpenDialogViewModel)dlg.DataContext;

            vm.IsDirectoryChooser = true;
            if (this.m_setup_msds_textbox.Text.Length > 0)
            {
                vm.SelectedFilePath = m_setup_msds_textbox.Text;
            }
            else
            {
                vm.SelectedFilePath = @"C:\";
            }
            vm.Caption = "SDS File Location";

            if (true == vm.Show())
            {
                this.m_setup_msds_textbox.Text = vm.SelectedFilePath;
            }
        }

        /// <summary>
        /// Handles Delete in the preview phase, before the grid's own row deletion. Setting
        /// e.Handled blocks the grid from removing the row, which is done whenever the database
        /// delete is refused, cancelled or fails. Owners, locations and groups still referenced by
        /// inventory cannot be deleted. When the database delete succeeds, e.Handled stays false
        /// and the grid removes the row from its bound collection itself.
        /// </summary>
        private void OnPreviewGridKeyDown(object sender, KeyEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid != null && grid.SelectedItems.Count > 0 && Key.Delete == e.Key)
            {
                if (grid == m_owner_grid)
                {
                    var owner = m_owner_grid.SelectedItem as Owner;
                    if (m_db.FindInventoryByOwner(owner.OwnerID).Count > 0)
                    {
                        ShowErrorMessage("Delete Owner", "Unable to delete '{0}' because this owner is referenced by inventory items.", owner.Name);
                        e.Handled = true;
                    }
                    else
                    {
                        if (AskYesNo("Delete Owner", "Delete owner '{0}'?", owner.Name))
                        {
                            if (!m_db.DeleteOwner(owner.OwnerID))
                            {
                                ShowErrorMessage("Delete Owner", "Unable to delete '{0}': {1}", owner.Name, m_db.LastError);
                                e.Handled = true;
                            }
                        }
                        else
                        {
                            e.Handled = true;
                        }
                    }
                }
                if (grid == m_storage_location_grid)
                {
                    var location = m_storage_location_grid.SelectedItem as StorageLocation;
                    if (m_db.FindInventoryByLocation(location.StorageLocationID).Count > 0)
                    {
                        ShowErrorMessage("Delete Storage Location", "Unable to delete '{0}' because this location is referenced by inventory items.", location.Name);
                        e.Handled = true;
                    }
                    else
                    {
                        if (AskYesNo("Delete Storage Location", "Delete storage location '{0}'?", location.Name))
                        {
                            if (!m_db.DeleteStorageLocation(location.StorageLocationID))
                            {
                                ShowErrorMessage("Delete Storage Location", "Unable to delete '{0}': {1}", location.Name, m_db.LastError);
                                e.Handled = true;
                            }
                        }
                        else
                        {
                            e.Handled = true;
                        }
                    }
                }
                if (grid == m_storage_groups_grid)
                {
                    var group = m_storage_groups_grid.SelectedItem as StorageGroup;
                    if (m_db.FindInventoryByGroup(group.StorageGroupID).Count > 0)
                    {
                        ShowErrorMessage("Delete Storage Group", "Unable to delete '{0}' because this storage group is referenced by inventory iitems.", group.Name);
                        e.Handled = true;
                    }
                    else
                    {
                        if (AskYesNo("Delete Storage Group", "Delete storage group '{0}'?", group.Name))
                        {
                            if (!m_db.DeleteStorageGroup(group.StorageGroupID))
                            {
                                ShowErrorMessage("Delete Storage Group", "Unable to delete '{0}': {1}", group.Name, m_db.LastError);
                                e.Handled = true;
                            }
                        }
                        else
                        {
                            e.Handled = true;
                        }
                    }
                }
                if (grid == m_view_grid)
                {
                    // The read-only inventory grid always marks the key handled, and deletion goes
                    // through DeleteInventoryItem, with its confirmation and undo stack.
                    e.Handled = true;
                    var item = m_view_grid.SelectedItem as InventoryItem;
                    if(item != null)
                    {
                        DeleteInventoryItem(item);
                    }
                }

                // Users cannot delete their own login, and only admins can delete admin logins.
                // After a successful delete the login lists are reloaded from the database.
                if(grid == m_user_grid)
                {
                    var login = m_user_grid.SelectedItems[0] as Login;
                    if(null != login)
                    {
                        if(login.LoginID == m_current_login.LoginID)
                        {
                            ShowInfoMessage("Delete User", "You cannot delete yourself.");
                            e.Handled = true;
                            return;
                        }
                        if(login.IsAdmin && !m_current_login.IsAdmin)
                        {
                            ShowInfoMessage("Delete User", "Only administrators can delete other administrators.");
                            e.Handled = true;
                            return;
                        }
                        if (AskYesNo("Delete User", $"Do you want to delete {login.Name}?"))
                        {
                            if (m_db.DeleteLogin(login.LoginID))
                            {
                                ReadLogins();
                            }
                            else
                            {
                                ShowErrorMessage("Delete User", "Unable to delete {0}: {1}", login.LoginName, m_db.LastError);
                            }
                        }
                        else
                        {
                            e.Handled = true;
                        }
                    }
                }
            }
        }
    }
}
