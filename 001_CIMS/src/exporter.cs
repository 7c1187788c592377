/*
 * Builds an Excel workbook in memory with ClosedXML and writes it to the given filename only when
 * Save is called. Cell writes, header formatting and width adjustment all act on the current
 * worksheet, which CreateWorksheet or SelectWorksheet sets, so one of those must run first. The
 * row/column overloads turn 1-based indices into A1-style addresses and forward to the address
 * overloads. Null strings and missing doubles become empty text.
 */
namespace CIMS
{
	using System;
	using System.Collections.Generic;
	using ClosedXML.Excel;

	public class Exporter
	{
		private string m_filename;
		private XLWorkbook m_workbook;
		private Dictionary<string, IXLWorksheet> m_worksheets;
		private IXLWorksheet m_current_worksheet;

		public Exporter(string filename)
		{
			m_filename = filename;
			m_workbook = new XLWorkbook();
			m_worksheets = new Dictionary<string, IXLWorksheet>();
		}

		public void Save()
		{
			m_workbook.SaveAs(m_filename);
		}

		public void CreateWorksheet(string name)
		{
			IXLWorksheet ws = m_workbook.Worksheets.Add(name);
			// Keeps the sheet by name so SelectWorksheet can return to it later; a newly created
			// sheet also becomes the current one.
			m_worksheets[name] = ws;
			m_current_worksheet = ws;
		}

		public void SelectWorksheet(string name)
		{
			// Throws KeyNotFoundException for a name that CreateWorksheet never added.
			m_current_worksheet = m_worksheets[name];
		}

		public void SetCellValue(string addr, string value)
		{
			// a null value causes the cell to be skipped during loading
			m_current_worksheet.Cell(addr).Value = value == null ? "" : value;
		}

		public void SetCellValue(string addr, int value)
		{
			m_current_worksheet.Cell(addr).Value = value;
		}

		public void SetCellValue(string addr, char value)
		{
			// Written as text: a char would be stored as its character code.
			m_current_worksheet.Cell(addr).Value = value.ToString();
		}

		public void SetCellValue(string addr, double value)
		{
			m_current_worksheet.Cell(addr).Value = value;
		}

		public void SetCellValue(string addr, DateTime value)
		{
			m_current_worksheet.Cell(addr).Value = value;
		}

		public void SetCellValue(int row, int column, string value)
		{
			string addr = RowColToString(row, column);

			SetCellValue(addr, value != null ? value : @"");
		}

		public void SetCellValue(int row, int column, int value)
		{
			string addr = RowColToString(row, column);
			SetCellValue(addr, value);
		}

		public void SetCellValue(int row, int column, char value)
		{
			string addr = RowColToString(row, column);
			SetCellValue(addr, value);
		}

		/// <summary>
		/// A null value writes an empty string, so the cell stays blank instead of showing zero.
		/// </summary>
		public void SetCellValue(int row, int column, double? value)
		{
			string addr = RowColToString(row, column);

			if (value.HasValue)
			{
				SetCellValue(addr, value.Value);
			}
			else
			{
				SetCellValue(addr, @"");
			}
		}

		public void SetCellValue(int row, int column, DateTime value)
		{
			string addr = RowColToString(row, column);
			SetCellValue(addr, value);
		}

		public void FormatHeader(int row, int column_count)
		{
			string first_addr = RowColToString(row, 1);
			string last_addr = RowColToString(row, column_count);
			IXLRange range = m_current_worksheet.Range(first_addr + @":" + last_addr);
			range.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray);
		}

		public void AdjustWidthToContents()
		{
			// adjust the contents and reset the alignment since AdjustToContents() aligns to left
			m_current_worksheet.Columns().AdjustToContents();
			m_current_worksheet.Columns().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
		}

		private static string s_alphabet = @"ABCDEFGHIJKLMNOPQRSTUVWXYZ";

		/// <summary>
		/// Converts a 1-based row and column into A1 notation using bijective base 26. For example,
		/// with column 28: the decrement gives 27, 27 % 26 = 1 gives "B", then 27 / 26 - 1 = 0
		/// gives "A", so row 28 becomes "AB28".
		/// </summary>
		private string RowColToString(int row, int col)
		{
			string colAddr = "";

			if (row < 1 || col < 1)
			{
				throw new Exception(@"Invalid row/column address");
			}

			col--;
			colAddr = s_alphabet[col % 26] + colAddr;

			while (col > 25)
			{
				col = col / 26 - 1;
				colAddr = s_alphabet[col % 26] + colAddr;
			}

			return $@"{colAddr}{row}";
		}
	}
}
