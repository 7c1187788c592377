/*
 * Runs a SQL query through the database object and buffers every row as strings in QueryResults.
 * It then renders those rows into an HTML table shown in a WebBrowser control. Before the query
 * runs, placeholder tokens in its text are replaced with filter expressions built from a settings
 * map. In columns registered with GroupBy, a value that repeats the row above is blanked, so each
 * run of equal values shows once.
 */
namespace CIMS
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;
	using System.Linq;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;

	public class HtmlReport
	{
		private Common.CIMSDB m_db;
		private WebBrowser m_htmlview;
		private QueryResults m_query_results;
		private List<string> m_group_columns = new List<string>();

		public string Title
		{
			get;
			set;
		}

		public HtmlReport(WebBrowser htmlview, Common.CIMSDB db)
		{
			m_htmlview = htmlview;
			m_db = db;
		}

		public void GroupBy(string column)
		{
			m_group_columns.Add(column);
		}

		// hack to enable update of progress window. 
		public static void DoEvents()
		{
			// https://stackoverflow.com/questions/809287/system-reentrancyexception-when-using-application-doevents

			// we need equivalent of Application.DoEvents(), but WPF doesn't have one, use this instead:

			Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
		}

		/// <summary>
		/// Returns false when the database call returns false; the view then keeps the blank page
		/// loaded earlier. Headers come from the reader on the first row, so a query that returns
		/// no rows gets no header and shows the no-rows message.
		/// </summary>
		public bool RunQuery(string query, Dictionary<string, string>settings)
		{
			bool success = false;

			Common.HtmlPage html_page = new Common.HtmlPage("Results");
			html_page.UseStyle("default");
			if (this.Title != null)
			{
				html_page.Body.AddH1(this.Title);
			}

			Common.HtmlTable html_table = new Common.HtmlTable("simple", "results");
			html_page.Body.AddElement(html_table);

			int row_count = 0;
			DateTime start_time = DateTime.Now;
			List<string> columns = new List<string>();
			int field_count = 0;

			m_query_results = new QueryResults();

			// If where clauses exist, fill them in
			query = AddWhereClauses(query, settings);
			// Clears the old results and pumps the dispatcher, so the blank page shows before a
			// possibly long query runs.
			m_htmlview.NavigateToString(@"<html><body></body></html>");
			DoEvents();

			if (m_db.RunQuery(query, delegate (DbDataReader reader, int row)
			{
				// The column list is empty only on the first callback, so it also serves as the
				// first-row flag.
				if (columns.Count == 0)
				{
					field_count = reader.FieldCount;
					Common.HtmlTableRow hrow = html_table.AddRow();

					for (int i = 0; i < reader.FieldCount; i++)
					{
						string name = reader.GetName(i);
						columns.Add(name);
						hrow.AddHeader(name);

						m_query_results.AddColumn(name);
					}
				}

				m_query_results.AddRow(reader);

				row_count++;

				return true;
			}))
			{
				List<string> last_row = null;

				// blank repeated group cells then build the html table
				for (int rowno = 0; rowno < m_query_results.Rows.Count; rowno++)
				{
					List<string> row = m_query_results.Rows[rowno];
					Common.HtmlTableRow hrow = html_table.AddRow();

					for (int i = 0; i < row.Count; i++)
					{
						string column = columns[i];
						string cell = row[i];

						// For example, grouping by Location with rows (A,1), (A,2), (B,3) renders
						// A, blank, B. The comparison uses the raw previous row, so a blanked cell
						// never affects the next comparison.
						if (last_row != null && m_group_columns.Contains(column) && last_row[i] == cell)
						{
							cell = "&nbsp;";
						}

						hrow.AddCell(cell);
					}

					last_row = row;
				}

				double duration = (DateTime.Now - start_time).TotalSeconds;

				if (m_query_results.Rows.Count > 0)
				{
					StringBuilder html = new StringBuilder();
					html_page.Render(html);
					m_htmlview.NavigateToString(html.ToString());
				}
				else
				{
					m_htmlview.NavigateToString(@"<html><body>No rows were returned.</body></html>");
				}

				success = true;
			}

			return success;
		}

		/// <summary>
		/// Replaces every occurrence of the placeholder. The setting "any" (in any case) or a
		/// missing key gives 1 = 1, "none" gives the column IS NULL test, and any other value gives
		/// column = 'value' with single quotes doubled, so a'b becomes 'a''b'. The default branch
		/// keeps the value's original case.
		/// </summary>
		private string UpdateWhereClause(string query, Dictionary<string,string>settings, string setting_key, string placeholder, string column)
		{
			if (query.Contains(placeholder))
			{
				if (settings.ContainsKey(setting_key))
				{
					string setting = settings[setting_key];

					switch (setting.ToLower())
					{
						case @"any":
							query = query.Replace(placeholder, @"1 = 1");
							break;

						case @"none":
							query = query.Replace(placeholder, $@"{column} IS NULL");
							break;

						default:
							query = query.Replace(placeholder, $@"{column} = '{setting.Replace("'", "''")}'");
							break;
					}
				}
				else
				{
					query = query.Replace(placeholder, @"1 = 1"); // nothing to do, can't evaluate TRUE/FALSE
				}
			}

			return query;
		}

		/// <summary>
		/// Each token is handled on its own, so a query may use any subset of them; tokens it lacks
		/// leave the text unchanged.
		/// </summary>
		private string AddWhereClauses(string query, Dictionary<string, string> settings)
		{
			query = UpdateWhereClause(query, settings, @"location", @"$LOCATION_EXPRESSION$", @"Location");
			query = UpdateWhereClause(query, settings, @"owner", @"$OWNER_EXPRESSION$", @"Owner");
			query = UpdateWhereClause(query, settings, @"user", @"$LOGIN_EXPRESSION$", @"User");

			return query;
		}
	}

	public class QueryResults
	{
		public List<string> Columns
		{
			get;
			set;
		}

		public List<List<string>>Rows
		{
			get;
			set;
		}

		List<int> m_column_widths;

		public QueryResults()
		{
			Columns = new List<string>();
			Rows = new List<List<string>>();
			m_column_widths = new List<int>();
		}

		public void AddColumn(string name)
		{
			Columns.Add(name);
			m_column_widths.Add(name.Length);
		}

		/// <summary>
		/// Values are read by position for each known column, so AddColumn must have run for every
		/// field first. A database null becomes an empty string through DBNull.ToString.
		/// </summary>
		public void AddRow(DbDataReader reader)
		{
			List<string> values = new List<string>();

			for (int i = 0; i < Columns.Count; i++)
			{
				string value = reader[i].ToString();
				int len = value.Length;

				values.Add(value);

				// Only values shorter than 32 characters widen a column, and the header length
				// sets its minimum width. For example, header "Id" (2) with values "7" and "abc"
				// gives a width of 3.
				if (len < 32 && len > m_column_widths[i])
				{
					m_column_widths[i] = len;
				}
			}

			Rows.Add(values);
		}

		public string FormatColumnNames(string separator)
		{
			string[] items = new string[this.Columns.Count];

			for (int i = 0; i < this.Columns.Count; i++)
			{
				items[i] = FormatValue(i, this.Columns[i]);
			}

			return string.Join(separator, items);
		}

		public string FormatValues(int row, string separator)
		{
			List<string> cvalues = this.Rows[row];
			string[] items = new string[cvalues.Count];

			for (int i = 0; i < cvalues.Count; i++)
			{
				items[i] = FormatValue(i, cvalues[i]);
			}

			return string.Join(separator, items);
		}

		private string FormatValue(int column, string value)
		{
			// Builds a format such as {0,-3}, which pads the value on the right to the column
			// width; longer values are not cut.
			return string.Format(@"{0,-" + m_column_widths[column] + @"}", value);
		}
	}
}
