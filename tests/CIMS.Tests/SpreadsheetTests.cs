/*
 * Round-trips spreadsheets through the Exporter writer, the SpreadsheetImporter and the NPOIPlus
 * reader. Exporter counts rows and columns from 1, while CellAt and Address count from 0. A value
 * written at (2, 1) is therefore read back at CellAt(1, 0). Each test writes a temporary .xlsx
 * named by a new GUID and deletes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using ImportLib;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOIPlus;
using Xunit;

namespace CIMS.Tests
{
    public class ExporterTests
    {
        [Fact]
        public void FlagsAreExportedAsText()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            var exporter = new Exporter(path);
            exporter.CreateWorksheet("Inventory");
            exporter.SetCellValue(1, 1, "Irritant");
            exporter.SetCellValue(1, 2, "Corrosive");
            exporter.FormatHeader(1, 2);
            // Characters are written as one-character text, and the blank ' ' comes back as a
            // single space.
            exporter.SetCellValue(2, 1, 'x');
            exporter.SetCellValue(2, 2, ' ');
            exporter.AdjustWidthToContents();
            exporter.Save();

            using (var workbook = new ExcelWorkbook(path))
            {
                Assert.Equal("x", workbook.CurrentSheet.CellAt(1, 0).FormattedValue());
                Assert.Equal(" ", workbook.CurrentSheet.CellAt(1, 1).FormattedValue());
            }
            File.Delete(path);
        }
    }

    public class SpreadsheetImporterTests
    {
        [Fact]
        public void ExportedSheetIsImported()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            var exporter = new Exporter(path);
            exporter.CreateWorksheet("Inventory");
            // The header one row down and one column right of where Export to Excel puts it, under
            // a title that stands right of the Barcode column.
            exporter.SetCellValue(1, 3, "Inventory of the chemistry building");
            // The header row 2 starts at column 2 with Barcode. Row 3 holds B1 as text, row 4
            // holds B2 with typed cells, row 5 stays empty and row 6 holds B3 with only a barcode
            // and location.
            var headers = new[] { "Barcode", "Location", "Owner", "Date In", "Chemical Name", "CAS #", "Storage Group", "Container Size", "Irritant", "Notes" };
            for (int column = 0; column < headers.Length; column++)
            {
                exporter.SetCellValue(2, column + 2, headers[column]);
                exporter.SetCellValue(3, column + 2, new[] { "B1", "Lab A", "Jane", "2026-01-05", "Acetone", "67-64-1", "", "", "", "" }[column]);
            }
            exporter.SetCellValue(4, 2, "B2");
            exporter.SetCellValue(4, 3, "Lab C");
            exporter.SetCellValue(4, 4, "Bob");
            // B2 gets a DateTime, a nullable double and a char, while columns 7 (CAS #) and 11
            // (Notes) stay empty.
            exporter.SetCellValue(4, 5, new DateTime(2026, 2, 3));
            exporter.SetCellValue(4, 6, "Sulfuric acid");
            exporter.SetCellValue(4, 8, "Acids");
            exporter.SetCellValue(4, 9, (double?)500);
            exporter.SetCellValue(4, 10, 'x');
            exporter.SetCellValue(6, 2, "B3");
            exporter.SetCellValue(6, 3, "Lab A");
            exporter.Save();

            using (var t = new TestDatabase())
            {
                StorageLocation.Add("Lab A", t.Db);
                Owner.Add("Jane", t.Db);
                t.AddItem("B1", "Lab A", "Jane");
                var log = new List<string>();

                new SpreadsheetImporter(path, t.Db, (fmt, args) => log.Add(string.Format(fmt, args))).Import();

                // B1 already exists in the target and is skipped. B2 and B3 are inserted, so the
                // empty row 5 does not end the import.
                Assert.Contains("    An item with barcode \"B1\" already exists", log);
                Assert.Contains("    Inventory items inserted: 2", log);
                // Lab C, Bob and Acids did not exist before and are created during the import,
                // listed after the records already there.
                Assert.Equal(new[] { "Lab A", "Lab C" }, StorageLocation.All().Select(x => x.Name));
                Assert.Equal(new[] { "Jane", "Bob" }, Owner.All().Select(x => x.Name));
                var item = t.Db.FindByBarcode("B2");
                Assert.Equal(StorageLocation.Find("Lab C"), item.LocationID);
                Assert.Equal(Owner.FindByName("Bob").OwnerID, item.OwnerID);
                Assert.Equal(StorageGroup.Find("Acids"), item.StorageGroupID);
                // The date cell comes back as the text 2026-02-03 and the 500 as the container
                // size. B3 takes the id of the existing Lab A.
                Assert.Equal("2026-02-03", item.DateIn);
                Assert.Equal(500, item.ContainerSize);
                Assert.Equal('x', item.Irritant);
                Assert.Equal(StorageLocation.Find("Lab A"), t.Db.FindByBarcode("B3").LocationID);
            }
            File.Delete(path);
        }

        [Fact]
        public void UnreadableOrHeaderlessFileIsRefused()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            using (var t = new TestDatabase())
            {
                File.WriteAllText(path, "not a spreadsheet");
                // A file that is not a workbook makes Import throw a plain Exception whose message
                // contains "Unable to read".
                Assert.Contains("Unable to read", Assert.Throws<Exception>(() => new SpreadsheetImporter(path, t.Db).Import()).Message);

                // The same path is overwritten with a real workbook whose only header is Code, and
                // Import then throws a message naming the missing "Barcode" header.
                var exporter = new Exporter(path);
                exporter.CreateWorksheet("Inventory");
                exporter.SetCellValue(1, 1, "Code");
                exporter.Save();
                Assert.Contains("\"Barcode\"", Assert.Throws<Exception>(() => new SpreadsheetImporter(path, t.Db).Import()).Message);
            }
            File.Delete(path);
        }
    }

    public class NPOIPlusTests
    {
        [Fact]
        public void SheetIsSearchedAndCellsAreRead()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            // The workbook is built with NPOI directly, using zero-based indexes. It holds 2 at
            // (0, 1), the formula B1*2 at (0, 2), a date formatted yyyy-mm-dd at (1, 0) and two
            // strings in row 2.
            var npoi_workbook = new XSSFWorkbook();
            var npoi_sheet = npoi_workbook.CreateSheet("Inventory");
            npoi_sheet.CreateRow(0).CreateCell(1).SetCellValue(2);
            npoi_sheet.GetRow(0).CreateCell(2).SetCellFormula("B1*2");
            var date_cell = npoi_sheet.CreateRow(1).CreateCell(0);
            date_cell.SetCellValue(new DateTime(2026, 3, 4));
            date_cell.CellStyle = npoi_workbook.CreateCellStyle();
            date_cell.CellStyle.DataFormat = npoi_workbook.CreateDataFormat().GetFormat("yyyy-mm-dd");
            npoi_sheet.CreateRow(2).CreateCell(4).SetCellValue("next to last");
            npoi_sheet.GetRow(2).CreateCell(5).SetCellValue("last");
            using (var stream = File.Create(path))
            {
                npoi_workbook.Write(stream);
            }

            using (var workbook = new ExcelWorkbook(path))
            {
                var sheet = workbook.CurrentSheet;
                // RowCount is 3, for rows 0 to 2. Find returns a cell whose predicate holds, so
                // "last" is found at (2, 5) and the only date at column 0.
                Assert.Equal(3, sheet.RowCount);
                var found = sheet.Find(x => x.ToString() == "last", null, null);
                Assert.Equal(2, found.Address().Row);
                Assert.Equal(5, found.Address().Column);
                Assert.Equal(0, sheet.Find(x => x.DateValue() != null, null, null).Address().Column);

                // The formula is evaluated on reading: B1*2 with B1 = 2 gives 4, both formatted
                // and numeric.
                var formula = sheet.CellAt(0, 2);
                Assert.True(formula.IsFormula);
                Assert.Equal("4", formula.FormattedValue());
                Assert.Equal(4, formula.NumericValue());
                // DateValue returns a date for the date-formatted cell, while the plain number 2
                // at (0, 1) gives null.
                Assert.Equal(new DateTime(2026, 3, 4), sheet.CellAt(1, 0).DateValue());
                Assert.Null(sheet.CellAt(0, 1).DateValue());
            }
            File.Delete(path);
        }
    }
}
