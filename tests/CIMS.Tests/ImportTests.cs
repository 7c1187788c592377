/*
 * Builds a source database and a target that already holds Lab A, Jane and item B1, runs
 * DatabaseImporter from the source file into the target, and checks the merge. Names and barcodes
 * that exist already are skipped with an indented log line, new ones are created, and imported
 * items point at the target's ids.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using ImportLib;
using Xunit;

namespace CIMS.Tests
{
    public class ImportTests
    {
        [Fact]
        public void DatabaseIsImported()
        {
            using (var from = new TestDatabase())
            {
                StorageLocation.Add("Lab A", from.Db);
                StorageLocation.Add("Lab C", from.Db);
                StorageGroup.Add("Bases", from.Db);
                Owner.Add("Jane", from.Db);
                Owner.Add("Bob", from.Db);
                from.Db.CreateLogin("bob", "pw", "Bob", "viewer");
                from.AddItem("B1", "Lab A", "Jane");
                var item = from.AddItem("B2", "Lab C", "Bob");
                item.StorageGroupName = "Bases";
                item.StorageGroupID = StorageGroup.Find("Bases");
                item.UpdateDatabase(from.Db);
                // An item with no location name keeps no location id from the other database.
                var unplaced = from.AddItem("B3", null);
                unplaced.LocationID = 7;
                unplaced.UpdateDatabase(from.Db);

                using (var into = new TestDatabase())
                {
                    StorageLocation.Add("Lab A", into.Db);
                    Owner.Add("Jane", into.Db);
                    into.AddItem("B1", "Lab A", "Jane");
                    var log = new List<string>();

                    // The importer takes the source file path, the target CIMSDB and a callback
                    // given a format string with its arguments. The callback here collects the
                    // formatted lines.
                    new DatabaseImporter(from.Path, into.Db, (fmt, args) => log.Add(string.Format(fmt, args))).Import();

                    // The target's static lists are checked right after Import without calling
                    // ReadLists, so they already hold the merged records.
                    Assert.Equal(new[] { "Lab A", "Lab C" }, StorageLocation.All().Select(x => x.Name));
                    Assert.Equal(new[] { "Bases" }, StorageGroup.All().Select(x => x.Name));
                    Assert.Equal(new[] { "Bob", "Jane" }, Owner.All().Select(x => x.Name));
                    Assert.True(Login.Exists("bob"));
                    Assert.Contains("    Storage location \"Lab A\" already exists", log);
                    Assert.Contains("    An item with barcode \"B1\" already exists", log);

                    var imported = into.Db.FindByBarcode("B2");
                    Assert.Equal(StorageLocation.Find("Lab C"), imported.LocationID);
                    Assert.Equal(StorageGroup.Find("Bases"), imported.StorageGroupID);
                    Assert.Equal(Owner.FindByName("Bob").OwnerID, imported.OwnerID);
                    // B3 was saved in the source with LocationID 7 but no location name, and
                    // arrives with 0.
                    Assert.Equal(0, into.Db.FindByBarcode("B3").LocationID);
                    // Three items: B1 from the target (the source copy was skipped), then B2 and
                    // B3.
                    Assert.Equal(3, into.Db.FetchInventory().Count);
                }
            }
        }
    }
}
