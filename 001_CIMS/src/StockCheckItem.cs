/*
 * Wraps an inventory record for a stock check view, exposing its fields, a status code with a
 * matching label and highlight brush, and methods that write the record back through the database
 * object. Copies made with the copy constructor share one inventory item, so edits through any of
 * them change that same item. Status codes 1, 2 and 3 map to Found, No Record and Moved.
 */
using System.Windows;
using System.Windows.Media;
using Common;

namespace CIMS {
    public class StockCheckItem {
        /// <summary>
        /// Every property reads or writes this record; after the parameterless constructor it is
        /// null, so property access on that instance throws NullReferenceException.
        /// </summary>
        private InventoryItem m_inventory_item;

        public int InventoryID {
            get { return m_inventory_item.InventoryID; }
        }

        public string Barcode {
            get { return m_inventory_item.Barcode; }
        }

        public string Chemical {
            get { return m_inventory_item.ChemicalName; }
        }

        public string Location {
            get { return m_inventory_item.Location; }
        }

        public string StockCheckLocation {
            get { return m_inventory_item.StockCheckLocation; }
            set { m_inventory_item.StockCheckLocation = value; }
        }

        public int Status {
            get { return m_inventory_item.InventoryStatus; }
            set { m_inventory_item.InventoryStatus = value; }
        }

        /// <summary>
        /// Any status other than 1, 2 or 3, including the 0 that Reset sets, gets a transparent
        /// brush.
        /// </summary>
        public SolidColorBrush HighlightBrush {
            get { switch( Status ) {
                    case 1: return s_green_brush;
                    case 2: return s_yellow_brush;
                    case 3: return s_red_brush;
                    default: return s_transparent_brush;
                } }
        }
        public string StatusText {
            get { switch( Status ) {
                    case 1: return "Found";
                    case 2: return "No Record";
                    case 3: return "Moved";
                    default: return "???";
                } }
        }


        public StockCheckItem() {}

        public StockCheckItem( InventoryItem iitem ) {
            m_inventory_item = iitem;
        }

        /// <summary>
        /// Shares the other item's record rather than copying it.
        /// </summary>
        public StockCheckItem( StockCheckItem other ) {
            m_inventory_item = other.m_inventory_item;
        }

        /// <summary>
        /// An orphan has no inventory record, so it is shown with an empty chemical name, its
        /// expected location as both location and found-at location, and status 2.
        /// </summary>
        public StockCheckItem( OrphanInventoryItem orphan ) {
            m_inventory_item = new InventoryItem {
                Barcode = orphan.Barcode,
                ChemicalName = "",
                Location = orphan.ExpectedLocation,
                StockCheckLocation = orphan.ExpectedLocation,
                InventoryStatus = 2
            };
        }

        public InventoryItem GetInventoryItem() {
            return m_inventory_item;
        }

        /// <summary>
        /// When update_location is true and the found-at location differs from the recorded one,
        /// SetLocation moves the record before Store saves it; otherwise the record is saved with
        /// its location unchanged.
        /// </summary>
        public void UpdateDatabase( CIMSDB db, bool update_location = false ) {
            if( update_location && m_inventory_item.Location != m_inventory_item.StockCheckLocation ) {
                m_inventory_item.SetLocation(m_inventory_item.StockCheckLocation );   
            }
            db.Store( m_inventory_item );
        }


        public void Reset( CIMSDB db ) {
            if( m_inventory_item.InventoryStatus == 2 ) {  // 'no record' status for orphans
                db.DeleteOrphan( Barcode );
            } else {
                // Other items go back to unchecked: found-at location cleared, status 0, then
                // saved.
                m_inventory_item.StockCheckLocation = "";
                m_inventory_item.InventoryStatus = 0;
                db.Store( m_inventory_item );
            }
        }

        /// <summary>
        /// Static, so every item reuses the same four brushes.
        /// </summary>
        private static SolidColorBrush s_transparent_brush = new SolidColorBrush( Colors.Transparent );
        private static SolidColorBrush s_green_brush       = new SolidColorBrush( Colors.LightGreen );
        private static SolidColorBrush s_red_brush         = new SolidColorBrush( Colors.Pink );
        private static SolidColorBrush s_yellow_brush      = new SolidColorBrush( Colors.Yellow );
    }
}
