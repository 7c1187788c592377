/*
 * Wraps an NPOI row, possibly null, for its Sheet and hands out Cell wrappers by column; for a
 * null row the column properties give 0.
 */
using System;
using NPOI.SS.UserModel;

namespace NPOIPlus {

public class Row
{
	public Sheet           MySheet { get; set; }
	public NPOI.SS.UserModel.IRow NPOIRow { get; private set; }

	public int FirstColumnNumber { get { return (NPOIRow != null) ? NPOIRow.FirstCellNum : 0; } }
	public int LastColumnNumber { get { return (NPOIRow != null) ? NPOIRow.LastCellNum : 0; } }
	public int ColumnCount { get { return (NPOIRow != null) ? (NPOIRow.LastCellNum - NPOIRow.FirstCellNum) : 0; } }
	public int PhysicalColumnCount { get { return (NPOIRow != null) ? NPOIRow.PhysicalNumberOfCells : 0; } }

	public Row(NPOI.SS.UserModel.IRow rowobj, Sheet sheet)
	{
		NPOIRow = rowobj;
		MySheet = sheet;
	}

	public Cell CellAt(int column)
	{
		if (NPOIRow == null)
		{
			return new Cell(null, MySheet);
		}
		return new Cell(NPOIRow.GetCell(column), MySheet);
	}

	/// <summary>
	/// Searches from start_column up to but excluding end_column and skips positions with no NPOI
	/// cell. A start below the row's first column is raised to it, and the default end is
	/// LastCellNum, one past the last cell. When the end is not after the start, exactly one column
	/// is checked, so start 5 and end 5 becomes 5..6.
	/// </summary>
	public Cell Find(Func<Cell, bool> predicate, int start_column = -1, int end_column = -1)
	{
		if (NPOIRow == null)
		{
			return null;
		}
		if (start_column < FirstColumnNumber)
			start_column = FirstColumnNumber;
		if (end_column < 0)
			end_column = LastColumnNumber;
		if (end_column <= start_column)
		{
			end_column = start_column + 1;
		}
		for (int column_number = start_column; column_number < end_column; ++column_number)
		{
			var npoi_cell = NPOIRow.GetCell(column_number);
			if (npoi_cell != null)
			{
				Cell cell = new Cell(npoi_cell, MySheet);
				if (predicate(cell))
				{
					return cell;
				}
			}
		}
		return null;
	}
};
}
