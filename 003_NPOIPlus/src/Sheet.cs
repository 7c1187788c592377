/*
 * Wraps one NPOI sheet inside its ExcelWorkbook and gives row and cell access plus searches over
 * rectangular areas. CellAt always returns a Cell, with a null NPOI cell when the row or cell is
 * absent, while RowAt returns null for absent rows. Both Find overloads walk rows in order and
 * pass each present row to Row.Find, stopping at the first accepted cell, so the result is the
 * first match in row-major order.
 */
using System;
using NPOI.SS.UserModel;

namespace NPOIPlus {

public class Sheet
{
	public ExcelWorkbook Workbook {
		get;set;
	}
    public ISheet NPOISheet { get; private set; }

    public int FirstRowNumber
    {
        get { return NPOISheet.FirstRowNum; }
    }

    public int LastRowNumber
    {
        get { return NPOISheet.LastRowNum; }
    }

    public int PhysicalRowCount
    {
        get { return NPOISheet.PhysicalNumberOfRows; }
    }

    public int RowCount
    {
        // The number of rows spanned; LastRowNum is inclusive, so rows 0..9 give 10.
        get { return NPOISheet.LastRowNum - NPOISheet.FirstRowNum + 1; }
    }

	public string Name
	{
		get { return NPOISheet.SheetName; }
	}

	public int SheetNumber
	{
		get
		{
			return Workbook.Workbook.GetSheetIndex(NPOISheet);
		}
	}

	/// <summary>
	/// The first row and the leftmost column of any row. Throws when the first row index has no
	/// row object, since RowAt then returns null.
	/// </summary>
	public CellAddress LeftCorner
	{
		get
		{
			var row_number = FirstRowNumber;
			var row_obj = RowAt(row_number);
			var col_number = row_obj.FirstColumnNumber;
			for (int i = FirstRowNumber; i <= LastRowNumber; ++i)
			{
				var npoi_row = NPOISheet.GetRow(i);
				// FirstCellNum is negative for a row without cells, so such rows are left out when
				// taking the smallest starting column.
				if (npoi_row != null && npoi_row.FirstCellNum >= 0 && npoi_row.FirstCellNum < col_number)
					col_number = npoi_row.FirstCellNum;
			}
			return new CellAddress(row_number, col_number);
		}
	}

	/// <summary>
	/// Caches the largest LastCellNum for RightCorner; 0 means not yet computed, so a sheet whose
	/// rows all give 0 is rescanned on every call.
	/// </summary>
	private int m_last_column_number = 0;
	public CellAddress RightCorner
	{
		get
		{
			var row_number = LastRowNumber;
			if (m_last_column_number == 0)
			{
				// Scans every row from the first to the last, inclusive.
				for (int i = FirstRowNumber; i <= LastRowNumber; ++i)
				{
					var row_obj = NPOISheet.GetRow(i);
					if (row_obj != null && row_obj.LastCellNum > m_last_column_number)
						m_last_column_number = row_obj.LastCellNum;
				}
			}
			// The column is a LastCellNum value, one past the last cell index of the widest row.
			var col_number = m_last_column_number;
			return new CellAddress(row_number, col_number);
		}
	}

    public Sheet(ISheet npoi_sheet, ExcelWorkbook workbook)
    {
        NPOISheet = npoi_sheet;
		Workbook = workbook;
    }

    public Row RowAt(int rownum)
    {
        var npoi_row = NPOISheet.GetRow(rownum);
		if (npoi_row == null)
			return null;
        return new Row(npoi_row, this);
    }

	public Cell CellAt(int row, int col)
	{
		Cell cell_obj = null;
		var row_obj = NPOISheet.GetRow(row);
		if (row_obj != null)
		{
			var npoi_cell = row_obj.GetCell(col);
			if (npoi_cell != null)
			{
				cell_obj = new Cell(npoi_cell, this);
			}
		}
		if (cell_obj == null)
			cell_obj = new Cell(null, this);
		return cell_obj;
	}

	/// <summary>
	/// The row range runs from start_row inclusive to end_row exclusive. It defaults to the whole
	/// sheet and is capped at LastRowNumber + 1, and an end that is not after the start checks one
	/// row, so 4,4 becomes 4..5. Rows without cells are skipped, and each remaining row is searched
	/// across all its columns.
	/// </summary>
	public Cell Find(Func<Cell, bool> predicate, int start_row = -1, int end_row = -1)
	{
        Cell result_cell = null;
        if (start_row < 0)
            start_row = this.FirstRowNumber;
        if (end_row < 0)
            end_row = LastRowNumber + 1;
        if (end_row <= start_row)
        {
            end_row = start_row + 1;
        }
        if (end_row > LastRowNumber + 1)
            end_row = LastRowNumber + 1;
        for (int rownum = start_row; result_cell == null && rownum < end_row; ++rownum)
        {
            var row_obj = this.NPOISheet.GetRow(rownum);
            if (row_obj != null && row_obj.Cells != null && row_obj.Cells.Count > 0)
            {
                Row row = new Row(row_obj, this);
                result_cell = row.Find(predicate, -1, -1);
            }
        }
        return result_cell;
	}

	/// <summary>
	/// Both addresses are inclusive, and null ones default to LeftCorner and RightCorner. The same
	/// column range applies to every row, and Row.Find raises the start column to each row's first
	/// cell.
	/// </summary>
	public Cell Find(Func<Cell, bool> predicate, CellAddress start_cell, CellAddress end_cell)
	{
		Cell result_cell = null;
		if (start_cell == null)
			start_cell = LeftCorner;
		if (end_cell == null)
			end_cell = RightCorner;
		var start_row = start_cell.Row;
		var start_col = start_cell.Column;
		var end_row = end_cell.Row + 1;
		var end_col = end_cell.Column + 1;
		for (int rownum = start_row; result_cell == null && rownum < end_row; ++rownum)
		{
			var row_obj = this.NPOISheet.GetRow(rownum);
			if (row_obj != null)
			{
				Row row = new Row(row_obj, this);
				result_cell = row.Find(predicate, start_col, end_col);
			}
		}
		return result_cell;
	}
};
}
