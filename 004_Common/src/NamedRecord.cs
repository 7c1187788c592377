using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Common
{
    /// <summary>
    /// A named row that inventory items refer to by id and show by name: the base of
    /// StorageLocation and StorageGroup, each of which keeps its own list of the rows read last
    /// </summary>
    public abstract class NamedRecord<T> where T : NamedRecord<T>, new()
    {
        private static List<T> s_records = new List<T>();

        private string m_name;

        protected int m_id;

        /// <summary>
        /// Setting the name marks the record EDITED
        /// </summary>
        public string Name
        {
            get { return this.m_name; }
            set
            {
                this.m_name = value;
                this.ChangeStatus = EChangeStatus.EDITED;
            }
        }

        public EChangeStatus ChangeStatus { get; set; }

        /// <summary>
        /// True while a change, EDITED or NEW, is not saved
        /// </summary>
        public bool IsModified
        {
            get { return this.ChangeStatus != EChangeStatus.UNCHANGED; }
        }

        /// <summary>
        /// The table, its id column, and the InventoryItems columns that hold the id and the name
        /// </summary>
        protected abstract string Table { get; }
        protected abstract string IdColumn { get; }
        protected abstract string ItemIdColumn { get; }
        protected abstract string ItemNameColumn { get; }

        /// <summary>
        /// Saves the record: a new name goes to the row with this id and to the inventory items
        /// that refer to it; a record without an id is inserted
        /// </summary>
        public UpdateResult UpdateDatabase(CIMSDB db)
        {
            var result = new UpdateResult();
            if (this.m_id > 0)
            {
                result = db.Rename(this.Table, this.IdColumn, this.m_id, this.Name, this.ItemIdColumn, this.ItemNameColumn);
            }
            else
            {
                var insert = new InsertStmt(this.Table);
                insert.AddField("Name", this.Name);
                this.m_id = insert.Execute(db);
                result.ErrorMessage = this.m_id > 0 ? null : db.LastError;
            }
            if (result.ErrorMessage == null)
            {
                this.ChangeStatus = EChangeStatus.UNCHANGED;
            }
            return result;
        }

        /// <summary>
        /// Inserts a record and puts it into the list that All returns
        /// </summary>
        /// <returns>The new record, or null with the database's LastError set</returns>
        public static T Add(string name, CIMSDB db)
        {
            var record = new T { Name = name };
            if (record.UpdateDatabase(db).ErrorMessage != null)
            {
                return null;
            }
            s_records.Add(record);
            return record;
        }

        public static List<T> All()
        {
            return s_records;
        }

        /// <summary>
        /// Finds the id of the record with the given name
        /// </summary>
        /// <returns>The id, or 0 when there is none</returns>
        public static int Find(string name)
        {
            var record = FindByName(name);
            return record == null ? 0 : record.m_id;
        }

        public static T FindByName(string name)
        {
            return s_records.FirstOrDefault(x => x.Name == name);
        }

        public static T Get(int id)
        {
            return s_records.FirstOrDefault(x => x.m_id == id);
        }

        /// <summary>
        /// Reads the records that All returns
        /// </summary>
        protected static void Read(CIMSDB db)
        {
            s_records = Load(db);
        }

        internal static List<T> Load(CIMSDB db)
        {
            var table = new T();
            return db.ReadList(string.Format("SELECT * FROM {0} ORDER BY Name", table.Table), x =>
            {
                var record = new T();
                record.m_id = Convert.ToInt32(x[table.IdColumn]);
                record.m_name = Convert.ToString(x["Name"]);
                return record;
            });
        }
    }
}
