using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Common;

namespace ImportLib
{
    /// <summary>
    /// Imports data from a secondary database
    /// </summary>
    public class DatabaseImporter
    {
        /// <summary>
        /// A delegate used to write log messages
        /// </summary>
        /// <param name="fmt">The format</param>
        /// <param name="args">Parameters for format</param>
        public delegate void LogDelegate(string fmt, params object[] args);

        /// <summary>
        /// The database logger to use
        /// </summary>
        private LogDelegate m_logger;
        /// <summary>
        /// The database connection
        /// </summary>
        private CIMSDB m_db;

        /// <summary>
        /// The path the database to import, from which we will obtain the information
        /// </summary>
        public string FromFile
        {
            get;
            set;
        }

        /// <summary>
        /// Creates an instance of the Database Importer for the given database
        /// </summary>
        /// <param name="from_file">The path to the database to import from</param>
        /// <param name="db">The database to import into</param>
        /// <param name="logger">A log function</param>
        public DatabaseImporter(string from_file, CIMSDB db, LogDelegate logger = null)
        {
            this.FromFile = from_file;
            this.m_db = db;
            // When no logger is given, messages go to System.Diagnostics.Trace.
            if (logger == null)
                this.m_logger = DefaultLogger;
            else
                this.m_logger = logger;
        }

        /// <summary>
        /// Imports the items
        /// </summary>
        public void Import()
        {
            // The import database is opened separately from m_db. If the connection fails, the
            // error is thrown before anything is logged or written.
            var import_db = new CIMSDB(FromFile);
            if (!import_db.Connect())
            {
                throw new Exception(import_db.LastError);
            }

            Banner("Importing data from " + this.FromFile);
            
            // The counts below come from the static collections of each type, not from either
            // database instance directly.
            import_db.Refresh();
            this.m_logger("Storage locations: {0}", StorageLocation.Locations.Count);
            this.m_logger("Storage groups: {0}", StorageGroup.All().Count);
            this.m_logger("Owners: {0}", Owner.All().Count);
            this.m_logger("Logins: {0}", Login.All().Count);

            // All reference tables are fetched up front. Inventory is fetched later, after the
            // reference tables have been inserted and re-read.
            var storage_locations = import_db.FetchStorageLocations();
            var storage_groups = import_db.FetchStorageGroups();
            var owners = import_db.FetchOwners();
            var logins = import_db.FetchLogins();
            var cas_data = import_db.FetchCASData();
            int rows = 0;
            this.m_logger("Processing Storage Locations");
            if (storage_locations.Count > 0)
            {
                foreach (var l in storage_locations)
                {
                    // Existence is checked by name against the static StorageLocation list. A
                    // location already in the target is logged and skipped, so re-running the
                    // import does not duplicate it.
                    var loc = StorageLocation.FindByName(l.Name);
                    if (loc == null)
                    {
                        var sql_params = new List<QueryParameter>();
                        sql_params.Add(new QueryParameter("name", l.Name));
                        // A row counts as inserted only when Execute reports exactly one affected
                        // row. Any other result is logged, and the loop moves on to the next
                        // location.
                        if (this.m_db.Execute("INSERT INTO StorageLocations (Name) VALUES(:name)", sql_params) == 1)
                        {
                            ++rows;
                            this.m_db.LogActivity("Inserted storage location \"{0}\"", l.Name);
                        }
                        else
                            this.m_logger("Insert error: {0}", this.m_db.LastError);
                    }
                    else
                        this.m_logger("    Storage location \"{0}\" already exists", l.Name);
                }
                this.m_logger(" ");
                this.m_logger("    Location rows inserted: {0}", rows);
                this.m_logger(" ");
                // This re-read must happen before the inventory step. StorageLocation.Find
                // resolves item locations from this list, so locations inserted above would
                // otherwise map to no ID.
                StorageLocation.ReadStorageLocations(this.m_db);
            }
            else
            {
                this.m_logger(" ");
                this.m_logger("    There are no storage locations in the import database");
            }


            this.m_logger("Processing Storage Groups");
            if (storage_groups.Count > 0)
            {
                rows = 0;
                foreach (var sg in storage_groups)
                {
                    var grp = StorageGroup.FindByName(sg.Name);
                    if (grp == null)
                    {
                        var sql_params = new List<QueryParameter>();
                        sql_params.Add(new QueryParameter("name", sg.Name));
                        if (this.m_db.Execute("INSERT INTO StorageGroups (Name) VALUES(:name)", sql_params) == 1)
                        {
                            ++rows;
                            this.m_db.LogActivity("Inserted storage grpup \"{0}\"", sg.Name);
                        }
                        else
                            this.m_logger("Insert error: {0}", this.m_db.LastError);
                    }
                    else
                        this.m_logger("    Storage group \"{0}\" already exists", sg.Name);
                }
                this.m_logger(" ");
                this.m_logger("    Storage group rows inserted: {0}", rows);
                this.m_logger(" ");
                // This is re-read for the same reason as the locations. StorageGroup.Find in the
                // inventory step depends on the refreshed list.
                StorageGroup.ReadStorageGroups(this.m_db);
            }
            else
            {
                this.m_logger(" ");
                this.m_logger("    There are no storage groups in the import database");
            }

            rows = 0;
            if (owners.Count > 0)
            {
                this.m_logger("Processing Owners");
                // Owners are inserted in name order, whatever order the import database returned
                // them in.
                foreach (var owner in owners.OrderBy(x => x.Name))
                {
                    if (!Owner.Exists(owner.Name))
                    {
                        this.m_logger("    Adding owner \"{0}\"", owner);
                        Owner.Add(owner.Name, this.m_db);
                        ++rows;
                        this.m_db.LogActivity("Inserted owner \"{0}\"", owner.Name);
                    }
                    else
                        this.m_logger("    Owner \"{0}\" already exists", owner.Name);
                }
                this.m_logger(" ");
                this.m_logger("    Owners inserted: {0}", rows);
                this.m_logger(" ");
                // This refreshes the owner list that Owner.FindByName uses when resolving
                // inventory owners.
                Owner.ReadOwners(this.m_db);
            }
            else
            {
                this.m_logger(" ");
                this.m_logger("    There are no owners in the import database");
            }

            rows = 0;
            if (logins.Count > 0)
            {
                this.m_logger("Processing Logins");
                foreach (var login in logins)
                {
                    if (Login.Exists(login.LoginName))
                    {
                        this.m_logger("    Login \"{0}\" already exists", login.LoginName);
                    }
                    else
                    {
                        // The ID read from the import database has no meaning in the target, so it
                        // is cleared before Add.
                        login.LoginID = 0;
                        // A false result is reported as an existing login. No database error is
                        // logged here.
                        if (login.Add(this.m_db))
                        {
                            ++rows;
                            this.m_logger("    Added login for {0}", login.LoginName);
                            this.m_db.LogActivity("Inserted login \"{0}\"", login.LoginName);
                        }
                        else
                        {
                            this.m_logger("    A login for {0} already exists", login.LoginName);
                            this.m_logger(" ");
                        }
                    }
                }
                this.m_logger(" ");
                this.m_logger("    Logins inserted: {0}", rows);
                this.m_logger(" ");
                // The login list is refreshed so later lookups see the logins just added.
                Login.ReadLogins(this.m_db);
            }
            else
            {
                this.m_logger(" ");
                this.m_logger("    There are no logins in the import database");
            }

            this.m_logger("Processing CASData records");
            if (cas_data.Count > 0)
            {
                rows = 0;
                foreach (var rec in cas_data)
                {
                    // Only add if it does not exist
                    if (CASData.Find(rec.CASNumber) == null)
                    {
                        var sql_params = new List<QueryParameter>();
                        sql_params.Add(new QueryParameter("name", rec.ChemicalName));
                        sql_params.Add(new QueryParameter("cas", Convert.ToString(rec.CASNumber) ?? string.Empty));
                        sql_params.Add(new QueryParameter("cwc", Convert.ToString(rec.CWCFlag) ?? string.Empty));
                        sql_params.Add(new QueryParameter("theft", Convert.ToString(rec.TheftFlag) ?? string.Empty));
                        sql_params.Add(new QueryParameter("carcinogen", Convert.ToString(rec.CarcinogenFlag) ?? string.Empty));

                        string sql = "INSERT INTO CASData (CASNumber, ChemicalName, CWCFlag, TheftFlag, CarcinogenFlag) VALUES (:cas, :name, :cwc, :theft, :carcinogen)";
                        // A failed insert is logged and the import continues. Per-row failures
                        // never stop the import.
                        if (this.m_db.Execute(sql, sql_params) != 1)
                        {
                            this.m_logger("CASData insert error: {0}", this.m_db.LastError);
                            continue;
                        }
                        else
                        {
                            ++rows;
                            this.m_db.LogActivity("Inserted CASData \"{0}\"", rec.CASNumber);
                        }
                    }
                }
                this.m_logger(" ");
                this.m_logger("    CAS records inserted: {0}", rows);
                this.m_logger(" ");
                // The CAS data is re-read so later CASData.Find calls see the new records.
                CASData.ReadCASData(this.m_db);
            }
            else
            {
                
                this.m_logger(" ");
                this.m_logger("    There are no CAS records in the import database");
                this.m_logger(" ");
            }


            this.m_logger("Processing Inventory items");
            var items = import_db.FetchInventory();
            if (items.Count > 0)
            {
                rows = 0;
                foreach (var i in items)
                {
                    // Keys copied from the import database are cleared. Each one is re-resolved
                    // below by name against the target's refreshed lists. If a name is empty or
                    // has no match, its key stays 0.
                    i.InventoryID = 0;
                    i.StorageGroupID = 0;
                    i.LocationID = 0;
                    i.OwnerID = 0;
                    // Duplicate items are detected by barcode in the target database, not by ID.
                    if (InventoryItem.FindByBarcode(i.Barcode, this.m_db) == null)
                    {
                        // If the fields are null, make their value empty so we don't break
                        // the INSERT with a NOT NULL exception
                        if (string.IsNullOrWhiteSpace(i.ChemicalName))
                            i.ChemicalName = " ";
                        // A blank or whitespace DateIn is stored as a single space, the same as
                        // the chemical name above.
                        if (string.IsNullOrWhiteSpace(i.DateIn))
                            i.DateIn = " ";

                        // Get the foreign keys
                        if (!string.IsNullOrEmpty(i.Location))
                            i.LocationID = StorageLocation.Find(i.Location);
                        if (!string.IsNullOrEmpty(i.StorageGroupName))
                            i.StorageGroupID = StorageGroup.Find(i.StorageGroupName);
                        // An owner with no match by name leaves OwnerID at 0. The item is still
                        // added.
                        if (!string.IsNullOrWhiteSpace(i.Owner))
                        {
                            var owner = Owner.FindByName(i.Owner);
                            if (owner != null)
                                i.OwnerID = owner.OwnerID;
                        }

                        // An insert failure is logged with the item's barcode, and the loop
                        // continues with the next item.
                        if (InventoryItem.Add(i, this.m_db) == false)
                        {
                            m_logger("    InventoryItem insert error for {0}: {1}", i.Barcode, this.m_db.LastError);
                        }
                        else
                        {
                            m_logger("    InventoryItem {0} has been added to the database.", i.Barcode);
                            ++rows;
                            this.m_db.LogActivity("Inserted inventory item \"{0}\" with CASNumber {1} at {2}", i.ChemicalName, i.CASNumber, i.Location);
                        }
                    }
                    else
                        this.m_logger("    An item with barcode \"{0}\" already exists", i.Barcode);
                }
                this.m_logger(" ");
                this.m_logger("    Inventory items inserted: {0}", rows);
                this.m_logger(" ");
            }
            else
            {
                this.m_logger(" ");
                this.m_logger("    There are no inventory items in the import database");
                this.m_logger(" ");
            }

            // Disconnect is reached only when no exception has been thrown above.
            import_db.Disconnect();
        }

        /// <summary>
        /// Writes a banner for the log
        /// </summary>
        /// <param name="args">Lines in the banner</param>
        private void Banner(params string[] args)
        {
            this.m_logger(" ");
            this.m_logger("######################################################################");
            this.m_logger("# ");
            foreach (var l in args)
            {
                // Null lines are skipped so the banner can take optional entries.
                if (l == null)
                    continue;
                // Each banner line is passed as the format string with no arguments. Braces in the
                // text are therefore parsed as format items by the logger.
                this.m_logger("# " + l);
            }
            this.m_logger("# ");
            this.m_logger("######################################################################");
            this.m_logger(" ");
        }


        /// <summary>
        /// The default logger
        /// </summary>
        /// <param name="fmt">The format</param>
        /// <param name="args">Parameters for format</param>
        private void DefaultLogger(string fmt, params object[] args)
        {
            // string.Format throws FormatException when fmt refers to more arguments than were
            // supplied.
            System.Diagnostics.Trace.WriteLine(string.Format(fmt, args));
        }

    }
}
