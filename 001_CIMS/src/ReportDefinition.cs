/*
 * Holds one named report: a formatted query, a space-separated list of widget names and the
 * columns to group by, built up through chained calls. Generate does nothing without a query;
 * otherwise it hands the title, each group column and the query with the caller's settings to an
 * HtmlReport bound to the given view and database.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using System.Windows.Controls;

namespace CIMS
{
  public class ReportDefinition
  {
    public string Title { get; set; }
    public string Tag { get; set; }
    public string Query { get; set; }
    public string Widgets { get; set; }

    private List<string> m_groups = new List<string>();

    public ReportDefinition( string title, string tag )
    {
      Tag = tag;
      Title = title;
    }

    public ReportDefinition SetQuery( string fmt, params object[] args )
    {
      Query = string.Format( fmt, args );
      // Widgets is cleared here, so AddWidget calls must come after SetQuery or they are lost.
      Widgets = "";
      return this;
    }

    public ReportDefinition AddGroup(string column)
    {
      m_groups.Add( column );
      return this;
    }

    public ReportDefinition AddWidget( string name )
    {
      Widgets += name + " ";
      return this;
    }

    public void Generate( Dictionary<string, string> settings, WebBrowser html_view, CIMSDB db )
    {
      if (Query != null)
      {
        HtmlReport report = new HtmlReport( html_view, db );
        if (Title != null)
        {
          report.Title = Title;
        }

        m_groups.ForEach( delegate(string x) {
          report.GroupBy( x );
        } );
        report.RunQuery( Query, settings );
      }
    }
  }
}
