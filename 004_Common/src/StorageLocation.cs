/*
 * Binds storage locations to the StorageLocations table through the shared NamedRecord base. The
 * overrides give the table and column names, StorageLocationID maps onto the inherited m_id, and
 * ReadStorageLocations fills the static list through Read.
 */
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// A place where inventory items are kept
    /// </summary>
    public class StorageLocation : NamedRecord<StorageLocation>
    {
        public int StorageLocationID
        {
            get { return this.m_id; }
            set { this.m_id = value; }
        }

        /// <summary>
        /// The locations read last
        /// </summary>
        public static List<StorageLocation> Locations
        {
            // All is called on each get, so the value changes after every ReadStorageLocations
            // rather than being fixed when first read.
            get { return All(); }
        }

        protected override string Table { get { return "StorageLocations"; } }
        protected override string IdColumn { get { return "StorageLocationID"; } }
        /// <summary>
        /// Here the item column names differ from IdColumn: LocationID, not StorageLocationID. In
        /// StorageGroup both are StorageGroupID.
        /// </summary>
        protected override string ItemIdColumn { get { return "LocationID"; } }
        protected override string ItemNameColumn { get { return "LocationName"; } }

        public static void ReadStorageLocations(CIMSDB db)
        {
            Read(db);
        }
    }
}
