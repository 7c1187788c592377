using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace Common
{
    /// <summary>
    /// One container of a chemical. The item keeps both the names the grids show and the ids the
    /// reports join by; its hazard flags are stored together in Flags, one character each. The
    /// names are stored as LocationName and OwnerName, so that no column hides the aliases
    /// Location and Owner that the reports filter on.
    /// </summary>
    public class InventoryItem
    {
        private string m_barcode;
        private string m_location;
        private string m_owner;
        private string m_storage_group_name;
        private string m_date_in;
        private string m_expiration_date;
        private string m_chemical_name;
        private string m_cas_number;
        private double? m_container_size;
        private double? m_remaining_quantity;
        private string m_units;
        private string m_state;
        private string m_msds;
        private string m_notes;
        private char m_other_security = ' ';
        private char m_health_hazard = ' ';
        private char m_irritant = ' ';
        private char m_acute_toxicity = ' ';
        private char m_corrosive = ' ';
        private char m_explosive = ' ';
        private char m_flamable = ' ';
        private char m_oxidizer = ' ';
        private char m_compressed_gas = ' ';
        private char m_other_hazard = ' ';

        public int InventoryID { get; set; }
        public int LocationID { get; set; }
        public int OwnerID { get; set; }
        public int StorageGroupID { get; set; }
        public string Flags { get; set; }
        public int InventoryStatus { get; set; }
        public string StockCheckLocation { get; set; }
        public DateTime? LastInventoryDate { get; set; }
        public EChangeStatus ChangeStatus { get; set; }
        /// <summary>
        /// Why the last UpdateDatabase failed, or null
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// These three follow the CAS number (UpdateFlagValues), so setting them marks nothing
        /// </summary>
        public char CWC { get; set; }
        public char Theft { get; set; }
        public char Carcinogen { get; set; }

        // Setting any of the following to another value marks the item EDITED.
        public string Barcode { get { return m_barcode; } set { m_barcode = Edit(m_barcode, value); } }
        public string Location { get { return m_location; } set { m_location = Edit(m_location, value); } }
        public string Owner { get { return m_owner; } set { m_owner = Edit(m_owner, value); } }
        public string StorageGroupName { get { return m_storage_group_name; } set { m_storage_group_name = Edit(m_storage_group_name, value); } }
        public string DateIn { get { return m_date_in; } set { m_date_in = Edit(m_date_in, value); } }
        public string ExpirationDate { get { return m_expiration_date; } set { m_expiration_date = Edit(m_expiration_date, value); } }
        public string ChemicalName { get { return m_chemical_name; } set { m_chemical_name = Edit(m_chemical_name, value); } }
        public string CASNumber { get { return m_cas_number; } set { m_cas_number = Edit(m_cas_number, value); } }
        public double? ContainerSize { get { return m_container_size; } set { m_container_size = Edit(m_container_size, value); } }
        public double? RemainingQuantity { get { return m_remaining_quantity; } set { m_remaining_quantity = Edit(m_remaining_quantity, value); } }
        public string Units { get { return m_units; } set { m_units = Edit(m_units, value); } }
        public string State { get { return m_state; } set { m_state = Edit(m_state, value); } }
        public string MSDS { get { return m_msds; } set { m_msds = Edit(m_msds, value); } }
        public string Notes { get { return m_notes; } set { m_notes = Edit(m_notes, value); } }
        public char OtherSecurity { get { return m_other_security; } set { m_other_security = Edit(m_other_security, value); } }
        public char HealthHazard { get { return m_health_hazard; } set { m_health_hazard = Edit(m_health_hazard, value); } }
        public char Irritant { get { return m_irritant; } set { m_irritant = Edit(m_irritant, value); } }
        public char AcuteToxicity { get { return m_acute_toxicity; } set { m_acute_toxicity = Edit(m_acute_toxicity, value); } }
        public char Corrosive { get { return m_corrosive; } set { m_corrosive = Edit(m_corrosive, value); } }
        public char Explosive { get { return m_explosive; } set { m_explosive = Edit(m_explosive, value); } }
        public char Flamable { get { return m_flamable; } set { m_flamable = Edit(m_flamable, value); } }
        public char Oxidizer { get { return m_oxidizer; } set { m_oxidizer = Edit(m_oxidizer, value); } }
        public char CompressedGas { get { return m_compressed_gas; } set { m_compressed_gas = Edit(m_compressed_gas, value); } }
        public char OtherHazard { get { return m_other_hazard; } set { m_other_hazard = Edit(m_other_hazard, value); } }

        /// <summary>
        /// True while a change, EDITED or NEW, is not saved
        /// </summary>
        public bool IsModified
        {
            get { return this.ChangeStatus != EChangeStatus.UNCHANGED; }
        }

        public InventoryItem()
        {
            this.CWC = ' ';
            this.Theft = ' ';
            this.Carcinogen = ' ';
            this.ChangeStatus = EChangeStatus.UNCHANGED;
        }

        /// <summary>
        /// Reads an item from a row of InventoryItems; a column the row lacks, as in older or
        /// imported databases, leaves its field empty
        /// </summary>
        public InventoryItem(DbDataReader reader) : this()
        {
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns[reader.GetName(i)] = i;
            }
            Func<string, object> value = name =>
            {
                int i;
                return columns.TryGetValue(name, out i) && !reader.IsDBNull(i) ? reader.GetValue(i) : null;
            };
            Func<string, string> text = name => Convert.ToString(value(name), CultureInfo.InvariantCulture);
            Func<string, int> number = name => value(name) == null ? 0 : Convert.ToInt32(value(name), CultureInfo.InvariantCulture);
            Func<string, double?> real = name => value(name) == null ? (double?)null : Convert.ToDouble(value(name), CultureInfo.InvariantCulture);

            this.InventoryID = number("InventoryID");
            this.Barcode = text("Barcode");
            this.Location = text("LocationName");
            this.LocationID = number("LocationID");
            this.Owner = text("OwnerName");
            this.OwnerID = number("OwnerID");
            this.StorageGroupName = text("StorageGroupName");
            this.StorageGroupID = number("StorageGroupID");
            this.DateIn = text("DateIn");
            this.ExpirationDate = text("ExpirationDate");
            this.ChemicalName = text("ChemicalName");
            this.CASNumber = text("CASNumber");
            this.ContainerSize = real("ContainerSize");
            this.RemainingQuantity = real("RemainingQuantity");
            this.Units = text("Units");
            this.State = text("State");
            this.MSDS = text("MSDS");
            this.Notes = text("Notes");
            this.InventoryStatus = number("InventoryStatus");
            this.StockCheckLocation = text("StockCheckLocation");
            DateTime last_inventory_date;
            if (DateTime.TryParse(text("LastInventoryDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out last_inventory_date))
            {
                this.LastInventoryDate = last_inventory_date;
            }
            ParseFlagString(text("Flags"));
            this.ChangeStatus = EChangeStatus.UNCHANGED;
        }

        /// <summary>
        /// Copies what describes the container from another item; the id, barcode and stock
        /// check state stay this item's own
        /// </summary>
        public void InitializeFrom(InventoryItem other)
        {
            this.Location = other.Location;
            this.LocationID = other.LocationID;
            this.Owner = other.Owner;
            this.OwnerID = other.OwnerID;
            this.StorageGroupName = other.StorageGroupName;
            this.StorageGroupID = other.StorageGroupID;
            this.DateIn = other.DateIn;
            this.ExpirationDate = other.ExpirationDate;
            this.ChemicalName = other.ChemicalName;
            this.CASNumber = other.CASNumber;
            this.ContainerSize = other.ContainerSize;
            this.RemainingQuantity = other.RemainingQuantity;
            this.Units = other.Units;
            this.State = other.State;
            this.MSDS = other.MSDS;
            this.Notes = other.Notes;
            ParseFlagString(other.FlagString());
        }

        /// <summary>
        /// Writes the flag characters into Flags, in the order of the inventory grid's columns
        /// </summary>
        /// <returns>The new Flags</returns>
        public string RebuildFlagString()
        {
            this.Flags = FlagString();
            return this.Flags;
        }

        /// <summary>
        /// Takes CWC, Theft and Carcinogen from the CAS data of the item's CAS number; for an
        /// unknown CAS number they stay as the item's Flags hold them
        /// </summary>
        public void UpdateFlagValues()
        {
            var cas_data = CASData.Find(this.CASNumber);
            if (cas_data != null)
            {
                this.CWC = cas_data.CWCFlag;
                this.Theft = cas_data.TheftFlag;
                this.Carcinogen = cas_data.CarcinogenFlag;
            }
        }

        /// <summary>
        /// Moves the item to the location with the given name
        /// </summary>
        public void SetLocation(string name)
        {
            this.Location = name;
            this.LocationID = StorageLocation.Find(name);
        }

        /// <summary>
        /// Saves the item: one with InventoryID 0 is inserted and takes its new id, any other is
        /// updated
        /// </summary>
        /// <returns>The result, whose ErrorMessage the item keeps too</returns>
        public UpdateResult UpdateDatabase(CIMSDB db)
        {
            RebuildFlagString();
            var fields = CIMSDB.Parameters("Barcode", this.Barcode, "LocationName", this.Location, "LocationID", this.LocationID,
                "OwnerName", this.Owner, "OwnerID", this.OwnerID, "StorageGroupName", this.StorageGroupName, "StorageGroupID", this.StorageGroupID,
                "DateIn", this.DateIn, "ExpirationDate", this.ExpirationDate, "ChemicalName", this.ChemicalName, "CASNumber", this.CASNumber,
                "ContainerSize", this.ContainerSize, "RemainingQuantity", this.RemainingQuantity, "Units", this.Units, "State", this.State,
                "MSDS", this.MSDS, "Notes", this.Notes, "Flags", this.Flags, "InventoryStatus", this.InventoryStatus,
                "StockCheckLocation", this.StockCheckLocation,
                "LastInventoryDate", this.LastInventoryDate.HasValue ? this.LastInventoryDate.Value.ToString("yyyy-MM-dd HH:mm:ss") : null);
            bool saved;
            if (this.InventoryID == 0)
            {
                var insert = new InsertStmt("InventoryItems");
                fields.ForEach(x => insert.AddField(x.Name, x.Value));
                this.InventoryID = insert.Execute(db);
                saved = this.InventoryID > 0;
            }
            else
            {
                string sql = "UPDATE InventoryItems SET " + string.Join(", ", fields.Select(x => x.Name + " = :" + x.Name)) + " WHERE InventoryID = :InventoryID";
                fields.Add(new QueryParameter("InventoryID", this.InventoryID));
                saved = db.Execute(sql, fields) >= 0;
            }
            this.ErrorMessage = saved ? null : db.LastError;
            if (saved)
            {
                this.ChangeStatus = EChangeStatus.UNCHANGED;
            }
            return new UpdateResult { ErrorMessage = this.ErrorMessage };
        }

        public bool Delete(CIMSDB db)
        {
            return db.Execute("DELETE FROM InventoryItems WHERE InventoryID = :id", CIMSDB.Parameters("id", this.InventoryID)) >= 0;
        }

        /// <summary>
        /// Inserts an item
        /// </summary>
        /// <returns>false, with the database's LastError set, when the insert fails</returns>
        public static bool Add(InventoryItem item, CIMSDB db)
        {
            return item.UpdateDatabase(db).ErrorMessage == null;
        }

        public static InventoryItem FindByBarcode(string barcode, CIMSDB db)
        {
            return db.FindByBarcode(barcode);
        }

        /// <summary>
        /// The flag characters, in the order of the inventory grid's columns
        /// </summary>
        private string FlagString()
        {
            return new string(new[] { this.CWC, this.Theft, this.OtherSecurity, this.Carcinogen, this.HealthHazard, this.Irritant,
                this.AcuteToxicity, this.Corrosive, this.Explosive, this.Flamable, this.Oxidizer, this.CompressedGas, this.OtherHazard });
        }

        private T Edit<T>(T old_value, T value)
        {
            if (!EqualityComparer<T>.Default.Equals(old_value, value))
            {
                this.ChangeStatus = EChangeStatus.EDITED;
            }
            return value;
        }

        /// <summary>
        /// Sets the flag characters from a string that RebuildFlagString wrote; missing
        /// characters are ' '
        /// </summary>
        private void ParseFlagString(string flags)
        {
            Func<int, char> flag = i => flags != null && i < flags.Length ? flags[i] : ' ';
            this.Flags = flags;
            this.CWC = flag(0);
            this.Theft = flag(1);
            this.OtherSecurity = flag(2);
            this.Carcinogen = flag(3);
            this.HealthHazard = flag(4);
            this.Irritant = flag(5);
            this.AcuteToxicity = flag(6);
            this.Corrosive = flag(7);
            this.Explosive = flag(8);
            this.Flamable = flag(9);
            this.Oxidizer = flag(10);
            this.CompressedGas = flag(11);
            this.OtherHazard = flag(12);
        }
    }
}
