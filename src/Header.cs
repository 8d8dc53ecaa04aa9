namespace ImportCSV
{
    /// <summary>
    /// Order header fields as read from the file. Only the first row of the header file is used.
    /// </summary>
    public class Header
    {
        /*
        * This class defines the Header object and contains the required header fields. 
        */

        // public properties that describe a Header object
        public string OrderID { get; set; }
        public string OrderNumber { get; set; }
        public string OrderDesc { get; set; }
        public string OrderDate { get; set; }
        /// <summary>
        /// Trimmed and upper-cased on load, as are ShipToLocCode and WarehouseCode.
        /// </summary>
        public string CustomerCode { get; set; }
        public string ShipToLocCode { get; set; }
        public string CustomerName { get; set; }
        public string CustomerReference { get; set; }
        public string CustomerPoNumber { get; set; }
        public string DeliveryDate { get; set; }
        /// <summary>
        /// Written to SALESPER1 as the first salesperson, with a 100 percent split.
        /// </summary>
        public string User { get; set; }
        public string WarehouseCode { get; set; }
        public string OrderDiscPerc { get; set; }
        public string OrderComment { get; set; }
        public string OrderShipDate { get; set; }
    }
}
