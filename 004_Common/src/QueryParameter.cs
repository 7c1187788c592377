namespace Common
{
    /// <summary>
    /// A value for a placeholder written :name in SQL
    /// </summary>
    public class QueryParameter
    {
        public string Name
        {
            get;
            private set;
        }

        public object Value
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates a parameter
        /// </summary>
        /// <param name="name">The placeholder's name, without the colon</param>
        /// <param name="value">Its value; null is stored as NULL</param>
        public QueryParameter(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }
    }
}
