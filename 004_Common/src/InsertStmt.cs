using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Builds an INSERT into one table, every value passed as a parameter
    /// </summary>
    public class InsertStmt
    {
        private string m_table;
        private List<string> m_columns = new List<string>();
        private List<QueryParameter> m_parameters = new List<QueryParameter>();

        public InsertStmt(string table)
        {
            this.m_table = table;
        }

        /// <summary>
        /// Adds a column and its value
        /// </summary>
        public void AddField(string column, object value)
        {
            AddPlaceholder(column, column, value);
        }

        /// <summary>
        /// Adds a column whose value goes in through the placeholder :name
        /// </summary>
        /// <param name="name">The placeholder's name</param>
        /// <param name="column">The column</param>
        /// <param name="value">The value</param>
        public void AddPlaceholder(string name, string column, object value)
        {
            this.m_columns.Add(column);
            this.m_parameters.Add(new QueryParameter(name, value));
        }

        /// <summary>
        /// The statement's text
        /// </summary>
        public override string ToString()
        {
            return string.Format("INSERT INTO {0} ({1}) VALUES ({2})", this.m_table, string.Join(", ", this.m_columns),
                string.Join(", ", this.m_parameters.Select(x => ":" + x.Name)));
        }

        /// <summary>
        /// Runs the statement
        /// </summary>
        /// <returns>The rowid of the new row, or 0 with the database's LastError set</returns>
        public int Execute(CIMSDB db)
        {
            return db.Insert(ToString(), this.m_parameters);
        }
    }
}
