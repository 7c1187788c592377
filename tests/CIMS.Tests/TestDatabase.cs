using System;
using System.IO;
using Common;
using Xunit;

// The record lists of Common are static, as the program has one database open at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CIMS.Tests
{
    /// <summary>
    /// A connected copy of template.db, deleted on Dispose
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public string Path { get; private set; }
        public CIMSDB Db { get; private set; }

        public TestDatabase()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            File.Copy("template.db", Path);
            Db = new CIMSDB(Path);
            Assert.True(Db.Connect(), Db.LastError);
            ReadLists();
        }

        /// <summary>
        /// Reads the record lists, as MainWindow does when it opens a database
        /// </summary>
        public void ReadLists()
        {
            Login.ReadLogins(Db);
            Owner.ReadOwners(Db);
            StorageLocation.ReadStorageLocations(Db);
            StorageGroup.ReadStorageGroups(Db);
            CASData.ReadCASData(Db);
        }

        /// <summary>
        /// Adds an item as the inventory dialog fills one
        /// </summary>
        public InventoryItem AddItem(string barcode, string location, string owner = null)
        {
            var item = new InventoryItem { Barcode = barcode, ChemicalName = "Acetone", DateIn = "2026-01-05", CASNumber = "67-64-1" };
            item.SetLocation(location);
            if (owner != null)
            {
                item.Owner = owner;
                item.OwnerID = Owner.FindByName(owner).OwnerID;
            }
            Assert.True(InventoryItem.Add(item, Db), Db.LastError);
            return item;
        }

        public void Dispose()
        {
            Db.Disconnect();
            File.Delete(Path);
        }
    }
}
