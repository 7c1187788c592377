/*
 * Binds storage groups to the StorageGroups table through the shared NamedRecord base. The
 * overrides give the table and column names, StorageGroupID reads and writes the inherited m_id,
 * and ReadStorageGroups fills the static list through Read.
 */
namespace Common
{
    /// <summary>
    /// A storage group that inventory items are sorted into
    /// </summary>
    public class StorageGroup : NamedRecord<StorageGroup>
    {
        public int StorageGroupID
        {
            get { return this.m_id; }
            set { this.m_id = value; }
        }

        protected override string Table { get { return "StorageGroups"; } }
        protected override string IdColumn { get { return "StorageGroupID"; } }
        protected override string ItemIdColumn { get { return "StorageGroupID"; } }
        protected override string ItemNameColumn { get { return "StorageGroupName"; } }

        public static void ReadStorageGroups(CIMSDB db)
        {
            Read(db);
        }
    }
}
