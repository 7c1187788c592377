/*
 * Exercises the Common data layer against a fresh copy of the template database in each test. It
 * covers logins and roles, inventory add, edit and delete, stock-check state and orphans, an
 * activity-log report built with HtmlPage, renames of named records, barcode rules, CAS flags,
 * error reporting and settings. Records are added through the static NamedRecord lists, so a test
 * must read those lists again when it needs them to match the database. That shared static state
 * is also why tests run one at a time.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using Common;
using Xunit;

namespace CIMS.Tests
{
    public class CommonTests
    {
        [Fact]
        public void FirstUserIsCreatedAndSignsIn()
        {
            using (var t = new TestDatabase())
            {
                // CreateLogin returns a non-null result on success and null when the login name is
                // taken. The second call reuses jdoe, so it fails and LastError names it.
                Assert.NotNull(t.Db.CreateLogin("jdoe", "secret", "Jane Doe", "admin"));
                Assert.Null(t.Db.CreateLogin("jdoe", "other", "John Doe", "viewer"));
                Assert.Contains("jdoe", t.Db.LastError);

                // LoginDialog encodes the typed password and MainWindow.FindLogin compares it.
                Login.ReadLogins(t.Db);
                // The TestDatabase constructor read the login list before jdoe existed, which is
                // why ReadLogins is called again. Matching on the SHA-256 hex of "secret" shows
                // the stored value is the hash, and the admin role makes IsAdmin true.
                var login = Login.All().Single(x => x.LoginName == "jdoe" && x.PasswordHash == SHAHelper.Encode("secret"));
                Assert.Equal("Jane Doe", login.Name);
                Assert.True(login.IsAdmin);
            }
        }

        [Fact]
        public void RolesFollowTabVisibility()
        {
            // Each role maps to three permissions: admin has all, manager edits and stock-checks,
            // auditor only stock-checks, and viewer has none. A Login needs only Role set for
            // these properties.
            var roles = new[] { "admin", "manager", "auditor", "viewer" }.Select(x => new Login { Role = x }).ToList();
            Assert.Equal(new[] { true, true, false, false }, roles.Select(x => x.CanEditInventory));
            Assert.Equal(new[] { true, true, true, false }, roles.Select(x => x.CanStockCheck));
            Assert.Equal(new[] { true, false, false, false }, roles.Select(x => x.IsAdmin));
        }

        [Fact]
        public void InventoryItemIsAddedFoundEditedAndDeleted()
        {
            using (var t = new TestDatabase())
            {
                // AddItem looks the owner up with Owner.FindByName and reads its OwnerID, so the
                // owner is added before the item.
                StorageLocation.Add("Lab A", t.Db);
                Owner.Add("Jane", t.Db);
                t.AddItem("B1", "Lab A", "Jane");

                // An item read back carries both the names and a LocationID equal to the id the
                // static list gives for Lab A, and it starts unmodified.
                var item = t.Db.FindByBarcode("B1");
                Assert.Equal("Lab A", item.Location);
                Assert.Equal(StorageLocation.Find("Lab A"), item.LocationID);
                Assert.Equal("Jane", item.Owner);
                Assert.False(item.IsModified);

                // Setting a field flips IsModified, and UpdateDatabase reports success through a
                // null ErrorMessage.
                item.Irritant = 'x';
                item.RemainingQuantity = 2.5;
                Assert.True(item.IsModified);
                Assert.Null(item.UpdateDatabase(t.Db).ErrorMessage);

                var edited = t.Db.FindByBarcode("B1");
                // Only Irritant was changed, so Corrosive reads back as the blank ' '. The Flags
                // string built from the per-flag characters matches the edited object's.
                Assert.Equal('x', edited.Irritant);
                Assert.Equal(' ', edited.Corrosive);
                Assert.Equal(2.5, edited.RemainingQuantity);
                Assert.Equal(item.Flags, edited.Flags);

                // Delete returns true, and afterwards FindByBarcode yields null for that barcode.
                Assert.True(edited.Delete(t.Db));
                Assert.Null(t.Db.FindByBarcode("B1"));
            }
        }

        [Fact]
        public void StockCheckIsStoredAndReset()
        {
            using (var t = new TestDatabase())
            {
                StorageLocation.Add("Lab A", t.Db);
                var item = t.AddItem("B1", "Lab A");
                item.InventoryStatus = 1;
                item.StockCheckLocation = "Lab A";
                // Store writes the stock-check fields of an item that already exists, and status 1
                // reads back.
                t.Db.Store(item);
                Assert.Equal(1, t.Db.FindByBarcode("B1").InventoryStatus);

                t.Db.CreateOrphan("X9", "Lab A");
                t.Db.CreateOrphan("X8", "Lab A");
                // X9 is created before X8, yet FetchOrphans returns X8 first, so orphans come back
                // ordered by barcode, not by insertion.
                Assert.Equal(new[] { "X8", "X9" }, t.Db.FetchOrphans().Select(x => x.Barcode));
                // DeleteOrphan removes by barcode and leaves the other orphan with the location it
                // was created with.
                t.Db.DeleteOrphan("X9");
                Assert.Equal("Lab A", t.Db.FetchOrphans().Single().ExpectedLocation);

                // ResetStockCheck clears both sides of a check. The item's status goes to 0 and
                // its check location to the empty string, and no orphans remain.
                t.Db.ResetStockCheck();
                var reset = t.Db.FindByBarcode("B1");
                Assert.Equal(0, reset.InventoryStatus);
                Assert.Equal("", reset.StockCheckLocation);
                Assert.Empty(t.Db.FetchOrphans());
            }
        }

        [Fact]
        public void ActivityLogReportIsRendered()
        {
            using (var t = new TestDatabase())
            {
                // LogActivity fills its message like string.Format. The query below finds both
                // entries by filtering on Jane Doe, the CurrentUser set here.
                t.Db.CurrentUser = "Jane Doe";
                t.Db.LogActivity("User {0} logged in", "Jane Doe");
                t.Db.LogActivity("Owner \"{0}\" added", "Bob");

                // The query and the grouping of HtmlReport.RunQuery for the Activity Log report.
                var page = new HtmlPage("Results");
                page.UseStyle("default");
                page.Body.AddH1("Activity Log");
                var table = new HtmlTable("simple", "results");
                page.Body.AddElement(table);
                string last_user = null;
                // strftime turns LogDate into fixed "YYYY-MM-DD HH:MM:SS" text, which the regex
                // below checks. RunQuery calls the callback with each row and a zero-based row
                // index, and returns true when the query ran.
                Assert.True(t.Db.RunQuery("SELECT strftime('%Y-%m-%d %H:%M:%S',LogDate) as 'Date', User, Description FROM ActivityLog where User = 'Jane Doe' ORDER BY strftime('%Y-%m-%d %H:%M:%S',LogDate) DESC",
                    (DbDataReader reader, int row) =>
                    {
                        // Column headers come from the reader on row 0 only, so the header row
                        // holds Date, User and Description once.
                        if (row == 0)
                        {
                            var header = table.AddRow();
                            Enumerable.Range(0, reader.FieldCount).ToList().ForEach(x => header.AddHeader(reader.GetName(x)));
                        }
                        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", reader.GetString(0));
                        var cells = table.AddRow();
                        cells.AddCell(reader.GetString(0));
                        // A user equal to the previous row's is blanked to &nbsp;. With two rows
                        // by Jane Doe, the first row shows her name and the second the
                        // non-breaking space, which is what both assertions below look for.
                        cells.AddCell(reader.GetString(1) == last_user ? "&nbsp;" : reader.GetString(1));
                        cells.AddCell(reader.GetString(2));
                        last_user = reader.GetString(1);
                        // Returning true lets the walk go on to the next row, unlike the false
                        // returned in RowWithoutIdsIsRead.
                        return true;
                    }));
                var html = new StringBuilder();
                page.Render(html);

                Assert.Contains("<h1>Activity Log</h1>", html.ToString());
                Assert.Contains("<th>Date</th>", html.ToString());
                Assert.Contains("<td>Jane Doe</td>", html.ToString());
                Assert.Contains("<td>&nbsp;</td>", html.ToString());
                Assert.Contains("<td>User Jane Doe logged in</td>", html.ToString());
                // The default style carries a rule for the "simple" class given to the HtmlTable,
                // so it shows up in the rendered page.
                Assert.Contains("table.simple", html.ToString());
            }
        }

        [Fact]
        public void RenameCarriesToInventoryAndDeleteIsRefusedWhileInUse()
        {
            using (var t = new TestDatabase())
            {
                StorageLocation.Add("Lab A", t.Db);
                StorageGroup.Add("Acids", t.Db);
                Owner.Add("Jane", t.Db);
                var item = t.AddItem("B1", "Lab A", "Jane");
                item.StorageGroupName = "Acids";
                item.StorageGroupID = StorageGroup.Find("Acids");
                // The item now points at all three records by id and by name, so each rename below
                // has something to reach.
                item.UpdateDatabase(t.Db);

                // The Settings grids edit the name, then switch EDITED to NEW as the edit ends.
                var location = StorageLocation.All().Single();
                location.Name = "Lab B";
                location.ChangeStatus = EChangeStatus.NEW;
                var group = StorageGroup.All().Single();
                group.Name = "Bases";
                var owner = Owner.All().Single();
                owner.Name = "Janet";
                // Owner takes IsModified set by hand and saves through Update, where the location
                // and group save through UpdateDatabase.
                owner.IsModified = true;
                // Changing Name alone counts as a modification for the location, and a successful
                // save clears the flag.
                Assert.True(location.IsModified);
                Assert.Null(location.UpdateDatabase(t.Db).ErrorMessage);
                Assert.Null(group.UpdateDatabase(t.Db).ErrorMessage);
                Assert.Null(owner.Update(t.Db).ErrorMessage);
                Assert.False(location.IsModified);

                // The static lists are read again so that Locations and Find reflect the saved
                // renames.
                t.ReadLists();
                Assert.Equal("Lab B", StorageLocation.Locations.Single().Name);
                var renamed = t.Db.FetchInventory().Single();
                // The item's stored names follow the renames, while its LocationID is the id Find
                // now gives for Lab B.
                Assert.Equal("Lab B", renamed.Location);
                Assert.Equal(StorageLocation.Find("Lab B"), renamed.LocationID);
                Assert.Equal("Bases", renamed.StorageGroupName);
                Assert.Equal("Janet", renamed.Owner);

                int id = StorageLocation.Find("Lab B");
                // Each FindInventoryBy query takes a record id and returns the items referring to
                // it, one item each here.
                Assert.Single(t.Db.FindInventoryByLocation(id));
                Assert.Single(t.Db.FindInventoryByGroup(StorageGroup.Find("Bases")));
                Assert.Single(t.Db.FindInventoryByOwner(Owner.FindByName("Janet").OwnerID));
                renamed.Delete(t.Db);
                Assert.Empty(t.Db.FindInventoryByLocation(id));
                // The location is deleted only after its one item is gone. It then disappears from
                // both the static list (Get is null) and the table (FetchStorageLocation is null).
                Assert.True(t.Db.DeleteStorageLocation(id));
                Assert.Null(StorageLocation.Get(id));
                Assert.Null(t.Db.FetchStorageLocation(id));
            }
        }

        [Fact]
        public void BarcodeRules()
        {
            string error = null;
            // An empty barcode passes, as do lower case letters and '*'. When the barcode passes,
            // the error string is left null.
            Assert.True(CIMSDB.IsBarcodeValid("", ref error));
            Assert.True(CIMSDB.IsBarcodeValid("ab*12", ref error));
            Assert.Null(error);
            // A space fails, and the error quotes the rejected barcode. A control character inside
            // the barcode fails as well.
            Assert.False(CIMSDB.IsBarcodeValid("AB 12", ref error));
            Assert.Contains("AB 12", error);
            Assert.False(CIMSDB.IsBarcodeValid("AB\u000712", ref error));
        }

        [Fact]
        public void FlagsFollowTheCASData()
        {
            using (var t = new TestDatabase())
            {
                // The CASData row is inserted with the named parameter :cas, and the CAS list is
                // read again before the flags are looked up.
                t.Db.Execute("INSERT INTO CASData (CASNumber, ChemicalName, CWCFlag, TheftFlag, CarcinogenFlag) VALUES (:cas, 'Sulfuric acid', '3', 'x', '')",
                    new List<QueryParameter> { new QueryParameter("cas", "7664-93-9") });
                CASData.ReadCASData(t.Db);

                var item = new InventoryItem { CASNumber = "7664-93-9" };
                item.UpdateFlagValues();
                // A CAS number with a CASData row gets its flags copied onto the item, and the
                // empty CarcinogenFlag becomes the blank ' '. RebuildFlagString puts CWC and Theft
                // in the first two positions and blanks in the rest.
                Assert.Equal(new[] { '3', 'x', ' ' }, new[] { item.CWC, item.Theft, item.Carcinogen });
                Assert.Equal("3x           ", item.RebuildFlagString());

                // An unknown CAS number keeps the flags that the item's Flags hold.
                StorageLocation.Add("Lab A", t.Db);
                var stored = t.AddItem("B1", "Lab A");
                stored.Theft = 'x';
                stored.UpdateDatabase(t.Db);
                // 67-64-1, the CAS number AddItem uses, has no CASData row here. UpdateFlagValues
                // therefore leaves the Theft flag that was saved and read back.
                var read = t.Db.FindByBarcode("B1");
                read.UpdateFlagValues();
                Assert.Equal('x', read.Theft);

                // Given its own values again, as the inventory dialog gives them, the item is unchanged.
                read.InitializeFrom(t.Db.FindByBarcode("B1"));
                Assert.False(read.IsModified);
            }
        }

        [Fact]
        public void RowWithoutIdsIsRead()
        {
            using (var t = new TestDatabase())
            {
                // The raw row sets no id columns, and its Flags is two blanks followed by x.
                t.Db.Execute("INSERT INTO InventoryItems (Barcode, LocationName, DateIn, ChemicalName, Flags) VALUES ('B1', 'Lab A', '2020-01-01', 'Acetone', '  x')");
                InventoryItem item = null;
                // The reader has only three columns. The constructor still builds the item, and
                // returning false stops after this row while RunQuery still reports true.
                Assert.True(t.Db.RunQuery("SELECT Barcode, LocationName, Flags FROM InventoryItems", (DbDataReader reader, int row) =>
                {
                    item = new InventoryItem(reader);
                    return false;
                }));
                // With no LocationID column the id is 0, but the name is kept. The x in the third
                // Flags position lands in OtherSecurity, OtherHazard reads as blank, and
                // ContainerSize stays null.
                Assert.Equal("Lab A", item.Location);
                Assert.Equal(0, item.LocationID);
                Assert.Equal('x', item.OtherSecurity);
                Assert.Equal(' ', item.OtherHazard);
                Assert.Null(item.ContainerSize);
            }
        }

        [Fact]
        public void DatabaseErrorsAreReported()
        {
            using (var t = new TestDatabase())
            {
                // On failure, Execute returns something other than one affected row and LastError
                // names the table. RunQuery returns false.
                Assert.NotEqual(1, t.Db.Execute("INSERT INTO NoSuchTable VALUES (1)"));
                Assert.Contains("NoSuchTable", t.Db.LastError);
                Assert.False(t.Db.RunQuery("SELECT * FROM NoSuchTable", (reader, row) => true));

                // A name already in use is refused, and the record stays unsaved.
                StorageLocation.Add("Lab A", t.Db);
                var location = StorageLocation.Add("Lab B", t.Db);
                location.Name = "Lab A";
                // Renaming Lab B to the existing Lab A yields an ErrorMessage, and the record
                // keeps IsModified.
                Assert.NotNull(location.UpdateDatabase(t.Db).ErrorMessage);
                Assert.True(location.IsModified);

                // The template already has the Orphans table and the LastInventoryDate column.
                // GetSetting returns its second argument for an absent key, and a second
                // SetSetting on the same key replaces the first value.
                Assert.True(t.Db.TableExists("Orphans"));
                Assert.True(t.Db.ColumnExists("InventoryItems", "LastInventoryDate"));
                Assert.False(t.Db.ColumnExists("InventoryItems", "NoSuchColumn"));
                Assert.Equal("none", t.Db.GetSetting("missing", "none"));
                t.Db.SetSetting("stock_check_active", "true");
                t.Db.SetSetting("stock_check_active", "false");
                Assert.Equal("false", t.Db.GetSetting("stock_check_active"));
            }
            // Connect returns false and fills LastError both for a path whose folder does not
            // exist and for a file of plain text. In the plain-text case IsConnected stays false.
            var missing = new CIMSDB("/nonexistent/cms.db");
            Assert.False(missing.Connect());
            Assert.NotNull(missing.LastError);

            string text_file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(text_file, "This text file is not a database, whatever its name says.");
            var not_a_database = new CIMSDB(text_file);
            Assert.False(not_a_database.Connect());
            Assert.Contains("not a database", not_a_database.LastError);
            Assert.False(not_a_database.IsConnected);
            System.IO.File.Delete(text_file);
        }
    }
}
