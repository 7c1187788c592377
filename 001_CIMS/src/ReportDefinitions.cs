/*
 * Builds a fixed catalog of five report definitions keyed by tag and lets callers look one up or
 * run it by that tag. Each entry is assembled by chaining SetQuery, AddWidget and AddGroup on a
 * new ReportDefinition. The SQL keeps markers such as $LOCATION_EXPRESSION$ verbatim. RunReport
 * passes them, with the caller's settings, to ReportDefinition.Generate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Common;
namespace CIMS
{
  public class ReportDefinitions
  {
    public List<ReportDefinition> Reports
    {
      get {
        // Sorted by title and copied into a new list on each read, so changing the returned list
        // leaves the catalog untouched.
        return m_reports.Values.OrderBy( x => x.Title ).ToList();
      }
    }
    /// <summary>
    /// Keyed by Tag; Dictionary.Add throws on a repeated key, so every tag added in the constructor
    /// must be distinct.
    /// </summary>
    private Dictionary<string, ReportDefinition> m_reports = new Dictionary<string, ReportDefinition>();

    public ReportDefinitions()
    {

      // The group name passed to AddGroup is the column alias 'Location' from the SELECT list, not
      // the table column L.Name.
      ReportDefinition report = new ReportDefinition("Inventory by Location", "inventory_by_location")
        .SetQuery(@"SELECT L.Name as 'Location'
                                 , I.Barcode
                                 , I.CASNumber as 'CAS #'
                                 , I.ChemicalName as 'Chemical'
                                 , G.Name as 'Group'
                                 , O.Name as 'Owner' 
                                 , ContainerSize || ' ' || Units as 'Container Size'
                                 , I.RemainingQuantity as 'Remaining'
                           FROM InventoryItems I 
                           LEFT OUTER JOIN Owners O ON O.OwnerID = I.OwnerID
                           LEFT OUTER JOIN StorageLocations L ON I.LocationID = L.StorageLocationID
                           LEFT OUTER JOIN StorageGroups G ON I.StorageGroupID = G.StorageGroupID
                           WHERE $LOCATION_EXPRESSION$ 
                             AND $OWNER_EXPRESSION$
                           ORDER BY L.Name")
        .AddWidget("location")
        .AddWidget("owner")
        .AddGroup("Location");
      m_reports.Add(report.Tag, report);

      // Groups on the alias 'Chemical', matching the ORDER BY on I.ChemicalName so each chemical's
      // rows are adjacent.
      report = new ReportDefinition("Inventory by Chemical", "inventory_by_chemical")
        .SetQuery(@"SELECT I.ChemicalName as 'Chemical'
                                 , L.Name as 'Location'
                                 , I.Barcode
                                 , I.CASNumber as 'CAS #'
                                 , O.Name as 'Owner'
                                 , ContainerSize || ' ' || Units as 'Container Size'
                                 , I.RemainingQuantity as 'Remaining'
                            FROM InventoryItems I 
                            LEFT OUTER JOIN Owners O ON O.OwnerID = I.OwnerID
                            LEFT OUTER JOIN StorageLocations L ON I.LocationID = L.StorageLocationID 
                            WHERE $LOCATION_EXPRESSION$ 
                              AND $OWNER_EXPRESSION$
                            ORDER BY I.ChemicalName")
        .AddWidget("location")
        .AddWidget("owner")
        .AddGroup("Chemical");
      m_reports.Add(report.Tag, report);

      // No widgets, groups or markers, so the settings passed in do not change this report's rows.
      report = new ReportDefinition("Users", "users")
        .SetQuery("SELECT LoginName as 'Login Name', Name, Role from Logins ORDER BY LoginName");
      m_reports.Add(report.Tag, report);

      // The date is rendered as text to the second and sorted newest first on the same expression.
      // Grouping on 'Date' therefore groups rows sharing an identical timestamp.
      report = new ReportDefinition("Activity Log", "activity_log")
        .SetQuery(@"SELECT strftime('%Y-%m-%d %H:%M:%S',LogDate) as 'Date', User, Description FROM ActivityLog where $LOGIN_EXPRESSION$ ORDER BY strftime('%Y-%m-%d %H:%M:%S',LogDate) DESC")
        .AddWidget("user")
        .AddGroup("Date");
      m_reports.Add(report.Tag, report);

      // The UNION adds Orphans rows that have no inventory record, labelling them 'No Record' and
      // filling CAS and chemical with empty strings. Both halves must keep the same column count
      // and order. Both carry the location marker. UNION drops duplicate rows, and the final ORDER
      // BY sorts the combined result.
      report = new ReportDefinition("Stock Check", "stock_check")
        .SetQuery(@"select Locs.Name as Location, Items.Barcode as Barcode,  S.Name as Status, Items.StockCheckLocation as 'Stock Check Location', Items.CASNumber as 'CAS #', Items.ChemicalName as 'Chemical'
                            from InventoryItems Items
                            inner join InventoryStatusNames S on Items.InventoryStatus = S.Status
                            left outer join StorageLocations Locs on Locs.StorageLocationID = Items.LocationID
                            where $LOCATION_EXPRESSION$
                            UNION
                            select ExpectedLocation as Location, Barcode, 'No Record' as Status, ExpectedLocation as 'Stock Check Location', '' as 'CAS #', '' as Chemical
                            from Orphans
                            where $LOCATION_EXPRESSION$
                            order by Location")
        .AddWidget("location")
        .AddGroup("Location");
      m_reports.Add(report.Tag, report);
    }

    /// <summary>
    /// Returns null for an unknown tag; a null name makes ContainsKey throw.
    /// </summary>
    public ReportDefinition FindReport(string name)
    {
      if (m_reports.ContainsKey(name))
      {
        return m_reports[name];
      }
      return null;
    }

    /// <summary>
    /// An unknown tag is ignored silently, leaving the view unchanged.
    /// </summary>
    public void RunReport(string name, Dictionary<string, string> settings, WebBrowser html_view, CIMSDB db)
    {
      if (m_reports.ContainsKey(name))
      {
        m_reports[name].Generate(settings, html_view, db);
      }
    }
  }
}
