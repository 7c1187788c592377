namespace Common
{
    /// <summary>
    /// A barcode that a stock check found and the inventory does not hold
    /// </summary>
    public class OrphanInventoryItem
    {
        public string Barcode { get; set; }
        public string ExpectedLocation { get; set; }
        public string InventoryDate { get; set; }
    }
}
