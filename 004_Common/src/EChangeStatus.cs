namespace Common
{
    /// <summary>
    /// Whether a record holds changes that are not saved yet
    /// </summary>
    public enum EChangeStatus
    {
        UNCHANGED = 0,
        NEW,
        EDITED
    }

    /// <summary>
    /// The outcome of saving a record
    /// </summary>
    public class UpdateResult
    {
        /// <summary>
        /// Null when the record was saved, else why not
        /// </summary>
        public string ErrorMessage
        {
            get;
            set;
        }
    }
}
