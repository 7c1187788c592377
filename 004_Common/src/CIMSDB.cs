using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;

namespace Common
{
    /// <summary>
    /// One CIMS database file, reached through SQLite
    /// </summary>
    public class CIMSDB
    {
        /// <summary>
        /// Called for each row a query returns; returning false stops the reading
        /// </summary>
        /// <param name="reader">The reader, positioned on the row</param>
        /// <param name="row">The row number, from 0</param>
        public delegate bool RowHandler(DbDataReader reader, int row);

        /// <summary>
        /// The path of the database file
        /// </summary>
        private string m_path;
        /// <summary>
        /// The open connection, or null
        /// </summary>
        private SQLiteConnection m_connection;
        /// <summary>
        /// What Refresh last read, returned by the Fetch calls
        /// </summary>
        private List<StorageLocation> m_storage_locations = new List<StorageLocation>();
        private List<StorageGroup> m_storage_groups = new List<StorageGroup>();
        private List<Owner> m_owners = new List<Owner>();
        private List<Login> m_logins = new List<Login>();
        private List<CASData> m_cas_data = new List<CASData>();

        /// <summary>
        /// The message of the last error
        /// </summary>
        public string LastError
        {
            get;
            internal set;
        }

        /// <summary>
        /// The name of the user that the activity log entries are written for
        /// </summary>
        public string CurrentUser
        {
            get;
            set;
        }

        public bool IsConnected
        {
            get { return this.m_connection != null; }
        }

        /// <summary>
        /// Creates a database object for the given file; nothing is opened until Connect
        /// </summary>
        /// <param name="path">The path of the database file</param>
        public CIMSDB(string path)
        {
            this.m_path = path;
        }

        /// <summary>
        /// Opens the database file, which must exist, and reads its schema
        /// </summary>
        /// <returns>false, with LastError set, when the file cannot be opened or is not a database</returns>
        public bool Connect()
        {
            Disconnect();
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = this.m_path, FailIfMissing = true, Pooling = false }.ConnectionString);
            try
            {
                connection.Open();
                // SQLite reads the file only at the first statement.
                using (var command = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master", connection))
                {
                    command.ExecuteScalar();
                }
                this.m_connection = connection;
                return true;
            }
            catch (Exception ex)
            {
                connection.Dispose();
                this.LastError = ex.Message;
                return false;
            }
        }

        public void Disconnect()
        {
            if (this.m_connection != null)
            {
                this.m_connection.Dispose();
                this.m_connection = null;
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows
        /// </summary>
        /// <param name="sql">The statement</param>
        /// <param name="parameters">Values for the :name placeholders in the statement</param>
        /// <returns>The number of rows affected, or -1 with LastError set</returns>
        public int Execute(string sql, List<QueryParameter> parameters = null)
        {
            try
            {
                using (var command = CreateCommand(sql, parameters))
                {
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Runs a query and hands each row to the handler until it returns false
        /// </summary>
        /// <param name="sql">The query</param>
        /// <param name="handler">Called for each row</param>
        /// <param name="parameters">Values for the :name placeholders in the query</param>
        /// <returns>false, with LastError set, when the query fails</returns>
        public bool RunQuery(string sql, RowHandler handler, List<QueryParameter> parameters = null)
        {
            try
            {
                using (var command = CreateCommand(sql, parameters))
                using (var reader = command.ExecuteReader())
                {
                    for (int row = 0; reader.Read() && handler(reader, row); ++row)
                    {
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads one column of the first row a query returns
        /// </summary>
        /// <param name="sql">The query</param>
        /// <param name="column">The column to read</param>
        /// <param name="default_value">Returned when there is no row or the value is null</param>
        /// <param name="parameters">Values for the :name placeholders in the query</param>
        public string ReadScalar(string sql, string column, string default_value, List<QueryParameter> parameters = null)
        {
            string value = default_value;
            RunQuery(sql, (reader, row) =>
            {
                if (!reader.IsDBNull(reader.GetOrdinal(column)))
                {
                    value = Convert.ToString(reader[column]);
                }
                return false;
            }, parameters);
            return value;
        }

        /// <summary>
        /// Tells whether a query returns any row
        /// </summary>
        /// <param name="fmt">The query, as a format</param>
        /// <param name="args">Parameters for format</param>
        public bool RowExists(string fmt, params object[] args)
        {
            return HasRows(string.Format(fmt, args), null);
        }

        public bool TableExists(string table)
        {
            return HasRows("SELECT name FROM sqlite_master WHERE type = 'table' AND name = :table", Parameters("table", table));
        }

        public bool ColumnExists(string table, string column)
        {
            return HasRows("SELECT name FROM pragma_table_info(:table) WHERE name = :column", Parameters("table", table, "column", column));
        }

        /// <summary>
        /// Reads a value from the Settings table
        /// </summary>
        /// <param name="key">The setting's key</param>
        /// <param name="default_value">Returned when the setting is missing</param>
        public string GetSetting(string key, string default_value = null)
        {
            return ReadScalar("SELECT SettingValue FROM Settings WHERE SettingKey = :key", "SettingValue", default_value, Parameters("key", key));
        }

        public void SetSetting(string key, string value)
        {
            Execute("INSERT OR REPLACE INTO Settings (SettingKey, SettingValue) VALUES (:key, :value)", Parameters("key", key, "value", value));
        }

        /// <summary>
        /// Writes an entry to the activity log for the current user
        /// </summary>
        /// <param name="fmt">The format</param>
        /// <param name="args">Parameters for format</param>
        public void LogActivity(string fmt, params object[] args)
        {
            Execute("INSERT INTO ActivityLog (LogDate, User, Description) VALUES (:date, :user, :description)",
                Parameters("date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "user", this.CurrentUser, "description", string.Format(fmt, args)));
        }

        /// <summary>
        /// Checks a barcode, or a search pattern with '*', for characters a barcode cannot hold;
        /// an empty barcode passes
        /// </summary>
        /// <param name="barcode">The barcode</param>
        /// <param name="error">Set to the reason when the barcode is refused</param>
        public static bool IsBarcodeValid(string barcode, ref string error)
        {
            if (barcode != null && barcode.Any(x => char.IsWhiteSpace(x) || char.IsControl(x)))
            {
                error = string.Format("The barcode \"{0}\" contains spaces or control characters.", barcode.Trim());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds a login with a password that is stored encoded
        /// </summary>
        /// <returns>The new login, or null with LastError set</returns>
        public Login CreateLogin(string login_name, string password, string name, string role)
        {
            var login = new Login { LoginName = login_name, Name = name, Role = role, PasswordHash = SHAHelper.Encode(password) };
            return login.Add(this) ? login : null;
        }

        public void RefreshLogins()
        {
            this.m_logins = Login.Load(this);
        }

        public void RefreshOwners()
        {
            this.m_owners = Owner.Load(this);
        }

        /// <summary>
        /// Reads again what the Fetch calls return
        /// </summary>
        public void Refresh()
        {
            RefreshLogins();
            RefreshOwners();
            this.m_storage_locations = StorageLocation.Load(this);
            this.m_storage_groups = StorageGroup.Load(this);
            this.m_cas_data = CASData.Load(this);
        }

        public List<Login> FetchLogins()
        {
            return this.m_logins;
        }

        public List<Owner> FetchOwners()
        {
            return this.m_owners;
        }

        public List<StorageLocation> FetchStorageLocations()
        {
            return this.m_storage_locations;
        }

        public List<StorageGroup> FetchStorageGroups()
        {
            return this.m_storage_groups;
        }

        public List<CASData> FetchCASData()
        {
            return this.m_cas_data;
        }

        /// <summary>
        /// Reads a storage location as the database holds it now
        /// </summary>
        /// <returns>The location, or null</returns>
        public StorageLocation FetchStorageLocation(int id)
        {
            return StorageLocation.Load(this).FirstOrDefault(x => x.StorageLocationID == id);
        }

        public StorageGroup FetchStorageGroup(int id)
        {
            return StorageGroup.Load(this).FirstOrDefault(x => x.StorageGroupID == id);
        }

        public bool DeleteLogin(int id)
        {
            Login.All().RemoveAll(x => x.LoginID == id);
            return Execute("DELETE FROM Logins WHERE LoginID = :id", Parameters("id", id)) >= 0;
        }

        public bool DeleteOwner(int id)
        {
            Owner.All().RemoveAll(x => x.OwnerID == id);
            return Execute("DELETE FROM Owners WHERE OwnerID = :id", Parameters("id", id)) >= 0;
        }

        public bool DeleteStorageLocation(int id)
        {
            StorageLocation.All().RemoveAll(x => x.StorageLocationID == id);
            return Execute("DELETE FROM StorageLocations WHERE StorageLocationID = :id", Parameters("id", id)) >= 0;
        }

        public bool DeleteStorageGroup(int id)
        {
            StorageGroup.All().RemoveAll(x => x.StorageGroupID == id);
            return Execute("DELETE FROM StorageGroups WHERE StorageGroupID = :id", Parameters("id", id)) >= 0;
        }

        public List<InventoryItem> FindInventoryByOwner(int id)
        {
            return ReadInventory("WHERE OwnerID = :id", Parameters("id", id));
        }

        public List<InventoryItem> FindInventoryByLocation(int id)
        {
            return ReadInventory("WHERE LocationID = :id", Parameters("id", id));
        }

        public List<InventoryItem> FindInventoryByGroup(int id)
        {
            return ReadInventory("WHERE StorageGroupID = :id", Parameters("id", id));
        }

        public List<InventoryItem> FetchInventory()
        {
            return ReadInventory("", null);
        }

        /// <summary>
        /// Finds the item with the given barcode
        /// </summary>
        /// <returns>The item, or null</returns>
        public InventoryItem FindByBarcode(string barcode)
        {
            return ReadInventory("WHERE Barcode = :barcode", Parameters("barcode", barcode)).FirstOrDefault();
        }

        /// <summary>
        /// Saves an item, its stock check status and location included
        /// </summary>
        public void Store(InventoryItem item)
        {
            item.UpdateDatabase(this);
        }

        /// <summary>
        /// Records a barcode that a stock check found but the inventory does not hold
        /// </summary>
        /// <param name="barcode">The barcode scanned</param>
        /// <param name="expected_location">The location the stock check was taken at</param>
        public OrphanInventoryItem CreateOrphan(string barcode, string expected_location)
        {
            var orphan = new OrphanInventoryItem { Barcode = barcode, ExpectedLocation = expected_location, InventoryDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            Execute("INSERT INTO Orphans (Barcode, ExpectedLocation, InventoryDate) VALUES (:barcode, :location, :date)",
                Parameters("barcode", orphan.Barcode, "location", orphan.ExpectedLocation, "date", orphan.InventoryDate));
            return orphan;
        }

        public void DeleteOrphan(string barcode)
        {
            Execute("DELETE FROM Orphans WHERE Barcode = :barcode", Parameters("barcode", barcode));
        }

        public List<OrphanInventoryItem> FetchOrphans()
        {
            return ReadList("SELECT * FROM Orphans ORDER BY ExpectedLocation, Barcode", x => new OrphanInventoryItem
            {
                Barcode = Convert.ToString(x["Barcode"]),
                ExpectedLocation = Convert.ToString(x["ExpectedLocation"]),
                InventoryDate = Convert.ToString(x["InventoryDate"])
            });
        }

        /// <summary>
        /// Puts every item back to not yet checked and forgets the orphans
        /// </summary>
        public void ResetStockCheck()
        {
            Execute("UPDATE InventoryItems SET InventoryStatus = 0, StockCheckLocation = ''");
            Execute("DELETE FROM Orphans");
        }

        /// <summary>
        /// Makes a parameter list from names and values in turn
        /// </summary>
        internal static List<QueryParameter> Parameters(params object[] names_and_values)
        {
            var parameters = new List<QueryParameter>();
            for (int i = 0; i + 1 < names_and_values.Length; i += 2)
            {
                parameters.Add(new QueryParameter((string)names_and_values[i], names_and_values[i + 1]));
            }
            return parameters;
        }

        /// <summary>
        /// Reads the rows of a query into a list
        /// </summary>
        internal List<T> ReadList<T>(string sql, Func<DbDataReader, T> make, List<QueryParameter> parameters = null)
        {
            var list = new List<T>();
            RunQuery(sql, (reader, row) =>
            {
                list.Add(make(reader));
                return true;
            }, parameters);
            return list;
        }

        /// <summary>
        /// Runs an INSERT
        /// </summary>
        /// <returns>The rowid of the new row, or 0 with LastError set</returns>
        internal int Insert(string sql, List<QueryParameter> parameters)
        {
            return Execute(sql, parameters) == 1 ? (int)this.m_connection.LastInsertRowId : 0;
        }

        /// <summary>
        /// Tells whether a query with parameters returns any row
        /// </summary>
        internal bool HasRows(string sql, List<QueryParameter> parameters)
        {
            bool exists = false;
            RunQuery(sql, (reader, row) =>
            {
                exists = true;
                return false;
            }, parameters);
            return exists;
        }

        /// <summary>
        /// Renames a row of Owners, StorageLocations or StorageGroups, and the inventory items
        /// that show its name
        /// </summary>
        /// <param name="table">The table</param>
        /// <param name="id_column">The table's id column</param>
        /// <param name="id">The row's id</param>
        /// <param name="name">The new name</param>
        /// <param name="item_id_column">The InventoryItems column holding the id</param>
        /// <param name="item_name_column">The InventoryItems column holding the name</param>
        internal UpdateResult Rename(string table, string id_column, int id, string name, string item_id_column, string item_name_column)
        {
            var parameters = Parameters("name", name, "id", id);
            bool renamed = Execute(string.Format("UPDATE {0} SET Name = :name WHERE {1} = :id", table, id_column), parameters) >= 0 &&
                Execute(string.Format("UPDATE InventoryItems SET {0} = :name WHERE {1} = :id", item_name_column, item_id_column), parameters) >= 0;
            return new UpdateResult { ErrorMessage = renamed ? null : this.LastError };
        }

        private List<InventoryItem> ReadInventory(string where, List<QueryParameter> parameters)
        {
            return ReadList("SELECT * FROM InventoryItems " + where, x => new InventoryItem(x), parameters);
        }

        private SQLiteCommand CreateCommand(string sql, List<QueryParameter> parameters)
        {
            if (this.m_connection == null)
            {
                throw new InvalidOperationException("The database " + this.m_path + " is not connected.");
            }
            var command = new SQLiteCommand(sql, this.m_connection);
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(":" + parameter.Name, parameter.Value ?? DBNull.Value);
                }
            }
            return command;
        }
    }
}
