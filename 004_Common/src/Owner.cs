using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Common
{
    /// <summary>
    /// The person or group an inventory item belongs to
    /// </summary>
    public class Owner
    {
        private static List<Owner> s_owners = new List<Owner>();

        public int OwnerID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Set when the name was edited and is not saved yet
        /// </summary>
        public bool IsModified { get; set; }

        public Owner()
        {
        }

        public Owner(DbDataReader reader)
        {
            this.OwnerID = Convert.ToInt32(reader["OwnerID"]);
            this.Name = Convert.ToString(reader["Name"]);
        }

        /// <summary>
        /// Saves the name, and carries it to the owner's inventory items
        /// </summary>
        public UpdateResult Update(CIMSDB db)
        {
            var result = db.Rename("Owners", "OwnerID", this.OwnerID, this.Name, "OwnerID", "OwnerName");
            this.IsModified = result.ErrorMessage != null;
            return result;
        }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Inserts an owner and puts it into the list that All returns
        /// </summary>
        /// <returns>The new owner, or null with the database's LastError set</returns>
        public static Owner Add(string name, CIMSDB db)
        {
            var insert = new InsertStmt("Owners");
            insert.AddField("Name", name);
            var owner = new Owner { OwnerID = insert.Execute(db), Name = name };
            if (owner.OwnerID == 0)
            {
                return null;
            }
            s_owners.Add(owner);
            return owner;
        }

        public static List<Owner> All()
        {
            return s_owners;
        }

        public static bool Exists(string name)
        {
            return FindByName(name) != null;
        }

        public static Owner FindById(int id)
        {
            return s_owners.FirstOrDefault(x => x.OwnerID == id);
        }

        public static Owner FindByName(string name)
        {
            return s_owners.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Reads the owners that All returns
        /// </summary>
        public static void ReadOwners(CIMSDB db)
        {
            s_owners = Load(db);
        }

        internal static List<Owner> Load(CIMSDB db)
        {
            return db.ReadList("SELECT * FROM Owners ORDER BY Name", x => new Owner(x));
        }
    }
}
