/*
 * Loads one order from CSV files into OrderHeader and OrderDetails, which
 * OESage300.NewSage300Order later reads. ImportHeaderFromCsv takes only the first row of the
 * header file, and ImportDetailFromCsv appends every row of the detail file as an order line. Both
 * read the delimiter from app settings and match columns by header name through HeaderClassMap and
 * DetailClassMap, so column order in the file does not matter. Code fields are trimmed and
 * upper-cased before the later existence checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Configuration;
using System.Xml.Serialization;
using CsvHelper;
using CsvHelper.Configuration;

namespace ImportCSV
{
    public class OrderEntry
    {
        /*
         * Main class of the API application. Provides the methods required to transform the CSV to a Order Entry object then to Sage300. 
         * The class also handles the proper CSV className mapping to the correct headers in the CSV, no matter where they are in the CSV. 
         * 
        */
      
        public void ImportHeaderFromCsv(string filePath)
        {
            Console.WriteLine("Loading header details from CSV");
            // variable declaration for the header

            List<Header> ImportedHeader = new List<Header>();

            // GetRecords is lazy, so the AddRange inside the using block is what reads the rows
            // before the reader closes.
            using (var reader = new StreamReader(filePath))
            using (var csv = new CsvReader(reader))
            {
                csv.Configuration.RegisterClassMap<HeaderClassMap>();
                // The same delimiter setting applies to both the header and the detail file.
                csv.Configuration.Delimiter = ConfigurationManager.AppSettings["delimiter"];
                var records = csv.GetRecords<Header>();
                ImportedHeader.AddRange(records);
            }
            // setting values of Orderheader
            Console.WriteLine("Loading: order id");
            // Only the first row is used; an empty file leaves the list empty, and this index
            // throws ArgumentOutOfRangeException.
            OrderHeader.OrderID = ImportedHeader[0].OrderID;

            Console.WriteLine("Loading: order number");
            OrderHeader.OrderNumber = ImportedHeader[0].OrderNumber;

            Console.WriteLine("Loading: order description");
            OrderHeader.OrderDesc = ImportedHeader[0].OrderDesc;

            Console.WriteLine("Loading: order date");
            OrderHeader.OrderDate = ImportedHeader[0].OrderDate;

            Console.WriteLine("Loading: customer code");
            // Customer, ship-to and warehouse codes are trimmed and upper-cased; a null value
            // stays null through the ?. chain.
            OrderHeader.CustomerCode = ImportedHeader[0].CustomerCode?.Trim().ToUpperInvariant();


            Console.WriteLine("Loading: ship to code");
            OrderHeader.ShipToLocCode = ImportedHeader[0].ShipToLocCode?.Trim().ToUpperInvariant();

            Console.WriteLine("Loading: customer reference");
            OrderHeader.CustomerReference = ImportedHeader[0].CustomerReference;

            Console.WriteLine("Loading: customer po number");
            OrderHeader.CustomerPoNumber = ImportedHeader[0].CustomerPoNumber;

            Console.WriteLine("Loading: delivery date");
            OrderHeader.DeliveryDate = ImportedHeader[0].DeliveryDate;

            Console.WriteLine("Loading: user");
            OrderHeader.User = ImportedHeader[0].User;

            Console.WriteLine("Loading: warehouse code");
            OrderHeader.WarehouseCode = ImportedHeader[0].WarehouseCode?.Trim().ToUpperInvariant();

            Console.WriteLine("Loading: order overall discount");
            OrderHeader.OrderDiscPerc = ImportedHeader[0].OrderDiscPerc;

            Console.WriteLine("Loading: order comment");
            OrderHeader.OrderComment = ImportedHeader[0].OrderComment;

            Console.WriteLine("Loading: Ship date");
            OrderHeader.OrderShipDate = ImportedHeader[0].OrderShipDate;

        }

        public void ImportDetailFromCsv(string filePath)
        {

            List<Detail> ImportedDetails = new List<Detail>();

            using (var reader = new StreamReader(filePath))
            using (var csv = new CsvReader(reader))
            {
                // Setting HeaderValidated to null turns off CsvHelper's check that every mapped
                // header is present in the detail file.
                csv.Configuration.HeaderValidated = null;
                csv.Configuration.RegisterClassMap<DetailClassMap>();
                csv.Configuration.Delimiter = ConfigurationManager.AppSettings["delimiter"];
                var records = csv.GetRecords<Detail>();
                ImportedDetails.AddRange(records);
            }

            // Only ProductCode is normalised; quantities and prices stay as text and are parsed in
            // EnterItems.
            foreach (var detail in ImportedDetails)
            {
                detail.ProductCode = detail.ProductCode?.Trim().ToUpperInvariant();
            }
            // Adding details
            Console.WriteLine("Attempting to add line details to OrderDetails object");
            // AddRange appends, so calling this twice on one instance doubles the lines.
            OrderDetails.AddRange(ImportedDetails);
            Console.WriteLine("OrderDetails object updated");
        }

        /// <summary>
        /// Starts empty; ImportHeaderFromCsv overwrites its fields one by one rather than replacing
        /// the object.
        /// </summary>
        public Header OrderHeader = new Header();

        public List<Detail> OrderDetails = new List<Detail>();
    }

        // MAPPING HEADER CLASS IN CSV FILE
        class HeaderClassMap : ClassMap<Header>
    {
        /// <summary>
        /// Each Name must match the CSV header text exactly, so renaming a column in the file needs
        /// the same change here.
        /// </summary>
        public HeaderClassMap()
        {
            Map(m => m.OrderID).Name("ID");
            Map(m => m.OrderNumber).Name("Order number");
            Map(m => m.OrderDesc).Name("Order description");
            Map(m => m.OrderDate).Name("Date");
            Map(m => m.CustomerCode).Name("Customer master code");
            Map(m => m.ShipToLocCode).Name("Customer branch code");
            Map(m => m.CustomerReference).Name("Reference");
            Map(m => m.CustomerPoNumber).Name("PO number");
            Map(m => m.DeliveryDate).Name("Delivery date");
            Map(m => m.User).Name("Rep code");
            Map(m => m.WarehouseCode).Name("Warehouse code");
            Map(m => m.OrderDiscPerc).Name("Discount");
            Map(m => m.OrderComment).Name("Comment");
            Map(m => m.OrderShipDate).Name("Ship date");
            
        }
    }
    // MAPPING DETAILS CLASS IN CSV FILE
    class DetailClassMap : ClassMap<Detail>
    {
        /// <summary>
        /// Maps the detail columns by header name; all values, Tax and PricesIncTax included, are
        /// loaded as text.
        /// </summary>
        public DetailClassMap()
        {
            Map(m => m.LineDiscount).Name("Line discount percentage");
            Map(m => m.ProductCode).Name("Product code");
            Map(m => m.Quantity).Name("Quantity");
            Map(m => m.UnitName).Name("Unit name");
            Map(m => m.UnitPrice).Name("Unit price");
            Map(m => m.Quote).Name("Quote");
            Map(m => m.PriceList).Name("Price list");
            Map(m => m.Price).Name("Price");
            Map(m => m.Tax).Name("Tax");
            Map(m => m.PricesIncTax).Name("Prices include tax");
        }
    }
}
