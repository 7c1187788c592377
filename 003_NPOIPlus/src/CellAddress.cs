/*
 * A mutable row-and-column pair; the parameterless constructor starts at 0,0.
 */
namespace NPOIPlus {
	public class CellAddress
	{
		public int Row { get; set; }
		public int Column { get; set; }

		public CellAddress()
		{
			Row = 0;
			Column = 0;
		}

		public CellAddress(int row, int col)
		{
			Row = row;
			Column = col;
		}
	}
}
