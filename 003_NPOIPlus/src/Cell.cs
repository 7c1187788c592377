/*
 * Wraps one NPOI cell, possibly absent, with its owning Sheet and turns it into text, numbers or
 * dates. Type classifies the cell, ToString gives raw text, and FormattedValue evaluates formulas
 * through the workbook's Evaluator, reached via MySheet. A null NPOICell means a missing cell:
 * Type gives EMPTY and ToString gives "EMPTY". The comparison helpers (Equals, Between, Matches)
 * build on these readers, so they can serve as predicates for the Find methods of Row and Sheet.
 */
using System;
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace NPOIPlus {

public class Cell
{
	public Sheet                         MySheet               { get; private set; }
	public NPOI.SS.UserModel.ICell       NPOICell              { get; set; }

	public enum ECellType
	{
		UNKNOWN = 0,
		EMPTY,
		BLANK,
		BOOLEAN,
		ERROR,
		STRING,
		NUMBER,
		DATE,
		FORMULA
	}

	public bool IsFormula { get { return (Type() == ECellType.FORMULA); } }
	public bool IsNull { get { return (NPOICell == null); } }
	/// <summary>
	/// The null check comes first; otherwise a cell whose displayed text is only whitespace counts
	/// as empty, and a formula counts by its evaluated result.
	/// </summary>
	public bool IsEmpty { get { return (NPOICell == null || FormattedValue().Trim().Length == 0); } }
	public string Tag { get; set; }

	public Cell(NPOI.SS.UserModel.ICell npoi_cell, Sheet sheet)
	{
		NPOICell = npoi_cell;
		MySheet = sheet;
	}

	/// <summary>
	/// Numeric cells split into DATE or NUMBER by their number format; formula cells are FORMULA
	/// whatever their result type.
	/// </summary>
	public ECellType Type()
	{
		ECellType cell_type = ECellType.UNKNOWN;
		if (NPOICell == null)
		{
			return ECellType.EMPTY;
		}
		switch (NPOICell.CellType)
		{
			case NPOI.SS.UserModel.CellType.Unknown:
				cell_type = ECellType.UNKNOWN;
				break;
			case NPOI.SS.UserModel.CellType.Numeric:
				if (DateUtil.IsCellDateFormatted(NPOICell))
					cell_type = ECellType.DATE;
				else
					cell_type = ECellType.NUMBER;
				break;
			case NPOI.SS.UserModel.CellType.String:
				cell_type = ECellType.STRING;
				break;
			case NPOI.SS.UserModel.CellType.Formula:
				cell_type = ECellType.FORMULA;
				break;
			case NPOI.SS.UserModel.CellType.Blank:
				cell_type = ECellType.BLANK;
				break;
			case NPOI.SS.UserModel.CellType.Boolean:
				cell_type = ECellType.BOOLEAN;
				break;
			case NPOI.SS.UserModel.CellType.Error:
				cell_type = ECellType.ERROR;
				break;
		}
		return cell_type;
	}

	public CellAddress Address()
	{
		return new CellAddress { Row = NPOICell.RowIndex, Column = NPOICell.ColumnIndex };
	}

	public string GetValue(bool evaluate)
	{
		// Only formulas differ between the two modes: with evaluate off, a formula yields
		// "FORMULA" from ToString.
		if (evaluate && IsFormula)
		{
			return FormattedValue();
		}
		else
		{
			return ToString();
		}
	}

	public string FormattedValue()
	{
		bool forceGetString = false;
		try
		{
			var dataFormatter = new NPOI.SS.UserModel.DataFormatter(System.Globalization.CultureInfo.CurrentCulture);
			if (IsFormula)
			{
				CellValue cellValue = null;
				switch (NPOICell.CellType)
				{
					case NPOI.SS.UserModel.CellType.Formula:
						cellValue = MySheet.Workbook.Evaluator.Evaluate(NPOICell);
						break;
					default:
						break;
				}
				// Evaluated results skip the cell's number format, so a result of 0.5 shown as 50%
				// returns "0.5".
				switch (cellValue.CellType)
				{
					case CellType.Unknown:
						return "UNKNOWN";
					case CellType.Numeric:
						return Convert.ToString(cellValue.NumberValue);
					case CellType.String:
						return cellValue.StringValue;
					case CellType.Formula:
						return "Recursive";
					case CellType.Blank:
						return "";
					case CellType.Boolean:
						return Convert.ToString(cellValue.BooleanValue);
					case CellType.Error:
						return "ERROR";
					default:
						return "UNKNOWN";
				}
			}
			else if (IsNull)
			{
				return "EMPTY";
			}
			else
			{
				string the_val = dataFormatter.FormatCellValue(NPOICell);
				return the_val;
			}
		}
		catch (Exception)
		{
			// Only formula cells get the date fallback, rendered as MM/dd/yyyy; if that also
			// throws, ToString gives "FORMULA".
			forceGetString = IsFormula;
		}
		if (forceGetString)
		{
			try
			{
				DateTime dt = NPOICell.DateCellValue;
				return string.Format("{0:MM/dd/yyyy}", dt);
			}
			catch (Exception) { }
		}
		return ToString();
	}

	/// <summary>
	/// Reads NPOICell directly, so it expects an underlying cell. Numeric cells, dates included,
	/// give their stored number, formulas give one only when they evaluate to a number, and all
	/// other types give null.
	/// </summary>
	public double? NumericValue()
	{
		double? numeric_value = null;
		switch (NPOICell.CellType)
		{
			case NPOI.SS.UserModel.CellType.Numeric:
				numeric_value = NPOICell.NumericCellValue;
				break;
			case NPOI.SS.UserModel.CellType.Formula:
				var evaluated = MySheet.Workbook.Evaluator.Evaluate(NPOICell);
				if (evaluated.CellType == CellType.Numeric)
				{
					numeric_value = evaluated.NumberValue;
				}
				break;
		}
		return numeric_value;
	}

	public DateTime? DateValue()
	{
		DateTime dt = DateTime.MinValue;
		// Only DATE cells are parsed, from NPOI's text under the current culture; a failed parse
		// leaves MinValue, so failure and a real MinValue date both give null.
		if (Type() == ECellType.DATE)
		{
			DateTime.TryParse(ToString(), out dt);
		}
		if (dt == DateTime.MinValue)
		{
			return null;
		}
		return dt;
	}

	public bool Equals(string value, bool formatted = false)
	{
		if (formatted)
			return FormattedValue() == value;
		return ToString() == value;
	}

	public bool Equals(double value)
	{
		// Uses exact double comparison; cells without a numeric value never match.
		double? my_value = NumericValue();
		return my_value.HasValue && my_value.Value == value;
	}

	public bool Between(DateTime start, DateTime end)
	{
		DateTime? dt = DateValue();
		if (dt == null)
			return false;
		// Both bounds are inclusive.
		return (dt.Value >= start) && (dt.Value <= end);
	}

	public bool Matches(Regex regex)
	{
		return regex.Match(ToString()).Success;
	}

	public bool MatchesFormatted(Regex regex)
	{
		return regex.Match(FormattedValue()).Success;
	}

	public override string ToString()
	{
		if (IsNull)
		{
			return "EMPTY";
		}
		else if (IsFormula)
		{
			return "FORMULA";
		}
		return NPOICell.ToString();
	}
}
}
