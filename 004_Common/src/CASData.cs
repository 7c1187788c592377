using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Common
{
    /// <summary>
    /// The security and health flags that a CAS number carries
    /// </summary>
    public class CASData
    {
        private static List<CASData> s_cas_data = new List<CASData>();

        public string CASNumber { get; set; }
        public string ChemicalName { get; set; }
        public char CWCFlag { get; set; }
        public char TheftFlag { get; set; }
        public char CarcinogenFlag { get; set; }

        public CASData(DbDataReader reader)
        {
            this.CASNumber = Convert.ToString(reader["CASNumber"]);
            this.ChemicalName = Convert.ToString(reader["ChemicalName"]);
            this.CWCFlag = ToFlag(reader["CWCFlag"]);
            this.TheftFlag = ToFlag(reader["TheftFlag"]);
            this.CarcinogenFlag = ToFlag(reader["CarcinogenFlag"]);
        }

        /// <summary>
        /// Finds the data read last for a CAS number
        /// </summary>
        /// <returns>The data, or null for an unknown or empty CAS number</returns>
        public static CASData Find(string cas_number)
        {
            if (string.IsNullOrWhiteSpace(cas_number))
            {
                return null;
            }
            return s_cas_data.FirstOrDefault(x => x.CASNumber == cas_number.Trim());
        }

        public static void ReadCASData(CIMSDB db)
        {
            s_cas_data = Load(db);
        }

        internal static List<CASData> Load(CIMSDB db)
        {
            return db.ReadList("SELECT * FROM CASData", x => new CASData(x));
        }

        /// <summary>
        /// The first character of a stored flag, ' ' for none
        /// </summary>
        internal static char ToFlag(object value)
        {
            string text = value as string;
            return string.IsNullOrEmpty(text) ? ' ' : text[0];
        }
    }
}
