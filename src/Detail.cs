/// <summary>
/// This class defines the Detail object. It contains the order line fields.
/// </summary>
namespace ImportCSV
{
    /// <summary>
    /// One order line as read from the delimited file. Every field stays a string, and numeric text
    /// is parsed only when it is written to Sage 300.
    /// </summary>
    public class Detail
    {
        // public properties that describe a Detail object
        public string ProductCode { get; set; }
        /// <summary>
        /// Quantity must parse as a whole number, or the line is rejected.
        /// </summary>
        public string Quantity { get; set; }
        public string UnitName { get; set; }
        public string UnitPrice { get; set; }
        public string LineDiscount { get; set; }
        public string Quote { get; set; }
        public string PriceList { get; set; }
        /// <summary>
        /// Price is the expected line total. It is compared, after rounding, with the total Sage
        /// 300 calculates.
        /// </summary>
        public string Price { get; set; }
        public string Tax { get; set; }
        public string PricesIncTax { get; set; }

     };
}
