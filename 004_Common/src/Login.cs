using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Common
{
    /// <summary>
    /// A user who can sign in, with the role that says what the user may do
    /// </summary>
    public class Login
    {
        private static List<Login> s_logins = new List<Login>();

        public int LoginID { get; set; }
        public string LoginName { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// The encoded password (SHAHelper.Encode), "" when there is none
        /// </summary>
        public string PasswordHash { get; set; }

        /// <summary>
        /// Admins and managers edit the inventory
        /// </summary>
        public bool CanEditInventory
        {
            get { return this.Role == "admin" || this.Role == "manager"; }
        }

        /// <summary>
        /// Those who edit the inventory, and auditors, take stock checks
        /// </summary>
        public bool CanStockCheck
        {
            get { return CanEditInventory || this.Role == "auditor"; }
        }

        public bool IsAdmin
        {
            get { return this.Role == "admin"; }
        }

        public Login()
        {
            this.PasswordHash = "";
        }

        public Login(DbDataReader reader)
        {
            this.LoginID = Convert.ToInt32(reader["LoginID"]);
            this.LoginName = Convert.ToString(reader["LoginName"]);
            this.Name = Convert.ToString(reader["Name"]);
            this.Role = Convert.ToString(reader["Role"]);
            this.PasswordHash = Convert.ToString(reader["PasswordHash"]);
        }

        /// <summary>
        /// Inserts the login, its password hash stored as it is, and takes the new id
        /// </summary>
        /// <returns>false, with the database's LastError set, when the login name is taken or the insert fails</returns>
        public bool Add(CIMSDB db)
        {
            if (db.HasRows("SELECT LoginID FROM Logins WHERE LoginName = :login_name", CIMSDB.Parameters("login_name", this.LoginName)))
            {
                db.LastError = string.Format("The login name \"{0}\" is already in use.", this.LoginName);
                return false;
            }
            var insert = new InsertStmt("Logins");
            insert.AddField("LoginName", this.LoginName);
            insert.AddField("Name", this.Name);
            insert.AddField("Role", this.Role);
            insert.AddField("PasswordHash", this.PasswordHash);
            this.LoginID = insert.Execute(db);
            return this.LoginID > 0;
        }

        public void Update(CIMSDB db)
        {
            db.Execute("UPDATE Logins SET LoginName = :login_name, Name = :name, Role = :role, PasswordHash = :hash WHERE LoginID = :id",
                CIMSDB.Parameters("login_name", this.LoginName, "name", this.Name, "role", this.Role, "hash", this.PasswordHash, "id", this.LoginID));
        }

        /// <summary>
        /// Reads the logins that All returns
        /// </summary>
        public static void ReadLogins(CIMSDB db)
        {
            s_logins = Load(db);
        }

        public static List<Login> All()
        {
            return s_logins;
        }

        public static bool Exists(string login_name)
        {
            return s_logins.Any(x => x.LoginName == login_name);
        }

        internal static List<Login> Load(CIMSDB db)
        {
            return db.ReadList("SELECT * FROM Logins ORDER BY LoginName", x => new Login(x));
        }
    }
}
