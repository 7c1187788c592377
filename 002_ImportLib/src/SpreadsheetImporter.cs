using System;
using System.Collections.Generic;
using Common;
using NPOIPlus;

namespace ImportLib
{
    /// <summary>
    /// Imports inventory items from a spreadsheet laid out as File > Export to Excel writes it:
    /// a header row naming the columns, one item per row below it
    /// </summary>
    public class SpreadsheetImporter
    {
        /// <summary>
        /// The database logger to use
        /// </summary>
        private DatabaseImporter.LogDelegate m_logger;
        /// <summary>
        /// The database connection
        /// </summary>
        private CIMSDB m_db;
        /// <summary>
        /// The column of each header name
        /// </summary>
        private Dictionary<string, int> m_columns = new Dictionary<string, int>();

        /// <summary>
        /// The path of the spreadsheet (.xls or .xlsx) to import
        /// </summary>
        public string FromFile
        {
            get;
            set;
        }

        /// <summary>
        /// Creates an instance of the Spreadsheet Importer for the given file
        /// </summary>
        /// <param name="from_file">The path to the spreadsheet to import from</param>
        /// <param name="db">The database to import into</param>
        /// <param name="logger">A log function</param>
        public SpreadsheetImporter(string from_file, CIMSDB db, DatabaseImporter.LogDelegate logger = null)
        {
            this.FromFile = from_file;
            this.m_db = db;
            if (logger == null)
                this.m_logger = (fmt, args) => System.Diagnostics.Trace.WriteLine(string.Format(fmt, args));
            else
                this.m_logger = logger;
        }

        /// <summary>
        /// Imports the items of the first sheet
        /// </summary>
        public void Import()
        {
            ExcelWorkbook workbook;
            try
            {
                workbook = new ExcelWorkbook(this.FromFile);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Unable to read the spreadsheet \"{0}\": {1}", this.FromFile, ex.Message), ex);
            }

            using (workbook)
            {
                var sheet = workbook.CurrentSheet;
                var header = sheet == null ? null : sheet.Find(x => x.FormattedValue().Trim() == "Barcode");
                if (header == null)
                {
                    throw new Exception(string.Format("The spreadsheet \"{0}\" has no column named \"Barcode\".", this.FromFile));
                }

                this.m_logger(" ");
                this.m_logger("######################################################################");
                this.m_logger("# ");
                this.m_logger("# Importing data from " + this.FromFile);
                this.m_logger("# ");
                this.m_logger("######################################################################");
                this.m_logger(" ");

                var header_row = sheet.RowAt(header.Address().Row);
                for (int column = header_row.FirstColumnNumber; column < header_row.LastColumnNumber; ++column)
                {
                    string name = header_row.CellAt(column).FormattedValue().Trim();
                    if (!header_row.CellAt(column).IsEmpty && !this.m_columns.ContainsKey(name))
                        this.m_columns[name] = column;
                }

                this.m_logger("Processing Inventory items");
                int rows = 0;
                for (int row_number = header.Address().Row + 1; row_number <= sheet.LastRowNumber; ++row_number)
                {
                    var row = sheet.RowAt(row_number);
                    string barcode = row == null ? null : Text(row, "Barcode");
                    if (string.IsNullOrEmpty(barcode))
                        continue;

                    if (InventoryItem.FindByBarcode(barcode, this.m_db) != null)
                    {
                        this.m_logger("    An item with barcode \"{0}\" already exists", barcode);
                        continue;
                    }

                    var i = ReadItem(row);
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
                this.m_logger(" ");
                this.m_logger("    Inventory items inserted: {0}", rows);
                this.m_logger(" ");
            }
        }

        /// <summary>
        /// Reads the item on a row, adding the location, storage group and owner it names when
        /// the database lacks them
        /// </summary>
        private InventoryItem ReadItem(Row row)
        {
            var i = new InventoryItem();
            i.Barcode = Text(row, "Barcode");
            i.ChemicalName = Text(row, "Chemical Name") ?? " ";
            i.CASNumber = Text(row, "CAS #");
            var date_in = Cell(row, "Date In").DateValue();
            i.DateIn = date_in.HasValue ? date_in.Value.ToString("yyyy-MM-dd") : Text(row, "Date In") ?? " ";
            var expiration_date = Cell(row, "Expiration Date").DateValue();
            i.ExpirationDate = expiration_date.HasValue ? expiration_date.Value.ToString("yyyy-MM-dd") : Text(row, "Expiration Date");
            i.ContainerSize = Cell(row, "Container Size").IsEmpty ? null : Cell(row, "Container Size").NumericValue();
            i.RemainingQuantity = Cell(row, "Remaining Quantity").IsEmpty ? null : Cell(row, "Remaining Quantity").NumericValue();
            i.Units = Text(row, "Units");
            i.State = Text(row, "State");
            i.Notes = Text(row, "Notes");
            i.CWC = Flag(row, "CWC");
            i.Theft = Flag(row, "Theft");
            i.OtherSecurity = Flag(row, "Other Security");
            i.Carcinogen = Flag(row, "Carcinogen");
            i.HealthHazard = Flag(row, "Health Hazard");
            i.Irritant = Flag(row, "Irritant");
            i.AcuteToxicity = Flag(row, "Acute Toxicity");
            i.Corrosive = Flag(row, "Corrosive");
            i.Explosive = Flag(row, "Explosive");
            i.Flamable = Flag(row, "Flamable");
            i.Oxidizer = Flag(row, "Oxidizer");
            i.CompressedGas = Flag(row, "Compressed Gas");
            i.OtherHazard = Flag(row, "Other Hazard");

            // Get the foreign keys, adding what the database lacks
            string location = Text(row, "Location");
            if (location != null)
            {
                if (StorageLocation.FindByName(location) == null && StorageLocation.Add(location, this.m_db) != null)
                    this.m_db.LogActivity("Inserted storage location \"{0}\"", location);
                i.SetLocation(location);
            }
            string group = Text(row, "Storage Group");
            if (group != null)
            {
                if (StorageGroup.FindByName(group) == null && StorageGroup.Add(group, this.m_db) != null)
                    this.m_db.LogActivity("Inserted storage group \"{0}\"", group);
                i.StorageGroupName = group;
                i.StorageGroupID = StorageGroup.Find(group);
            }
            string owner_name = Text(row, "Owner");
            if (owner_name != null)
            {
                var owner = Owner.FindByName(owner_name);
                if (owner == null && (owner = Owner.Add(owner_name, this.m_db)) != null)
                    this.m_db.LogActivity("Inserted owner \"{0}\"", owner_name);
                if (owner != null)
                {
                    i.Owner = owner.Name;
                    i.OwnerID = owner.OwnerID;
                }
            }
            return i;
        }

        /// <summary>
        /// The cell under a header; an empty cell when the sheet has no such column
        /// </summary>
        private Cell Cell(Row row, string header)
        {
            int column;
            return this.m_columns.TryGetValue(header, out column) ? row.CellAt(column) : new Cell(null, row.MySheet);
        }

        /// <summary>
        /// The trimmed text under a header, or null when the cell is empty
        /// </summary>
        private string Text(Row row, string header)
        {
            var cell = Cell(row, header);
            return cell.IsEmpty ? null : cell.FormattedValue().Trim();
        }

        private char Flag(Row row, string header)
        {
            string text = Text(row, header);
            return text == null ? ' ' : text[0];
        }
    }
}
