/*
 * Creates a Sage 300 sales order from an OrderEntry through the ACCPAC.Advantage API and records
 * the outcome in a shared Response. StartSession must run first: it opens the session, opens the
 * order views on one read-write company link, and composes them so the header and detail views act
 * on one order. NewSage300Order fills the header view, checks customer and warehouse through
 * short-lived read-only links, calls EnterItems to check and insert each line, and only then
 * inserts the header. Field writes go through SafeSetFieldValue, and failures are turned into text
 * by GetSdkErrorMessage and stored in the response before being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;

namespace ImportCSV
{
    /// <summary>
    /// Instances hold state: the session, views and response are set by StartSession and
    /// NewSage300Order and reused by later calls, so a second StartSession replaces the session and
    /// views of the first.
    /// </summary>
    class OESage300
    {
        /* This class is used for the creation and importing of Sage300 Sales Order because the Sage300 API make use of layered components. 
         * This class interacts with the Sage300 API and contains the following dependant classes.
         * -OrderEntry 
         * -Header 
         * -Details
         * 
         */
        private static string version = ConfigurationManager.AppSettings["version"];// from config file
        /// <summary>
        /// Read from config here, but not used.
        /// </summary>
        private static string alwaysOverwrite = ConfigurationManager.AppSettings["alwaysOverwrite"]; // from config file

        
        /// <summary>
        /// Set by StartSession; each existence check opens its own read-only link from this
        /// session, so all of them fail if StartSession has not run.
        /// </summary>
        public ACCPAC.Advantage.Session sessionOE;
        /// <summary>
        /// The main order header and line views; their LastReturnCode and ERROR fields feed the
        /// error text written to the response.
        /// </summary>
        public ACCPAC.Advantage.View headerView, detailsView;
        /// <summary>
        /// Replaced with a new Response at the start of each NewSage300Order call, and EnterItems
        /// writes into the same object, so EnterItems relies on NewSage300Order having created it.
        /// </summary>
        public Response response;

        /// <summary>
        /// Secondary views opened so that the header and detail views can be composed with them; no
        /// field of these is set in this class.
        /// </summary>
        public ACCPAC.Advantage.View detailsView2, orderComments, orderPaymentSched;
        public ACCPAC.Advantage.View orderFromQuotes, optionalFields, orderDetailsOptionalF;
        public ACCPAC.Advantage.View orderBOMDetails, orderKittingDetails, orderDetailsSerialNum, orderDetailsLotNum;

        //SDK VERSION CONVERSION
        int versionConversion = Int32.Parse(version) - 1953;

        //ERROR DICTIONARY
        public Dictionary<int, string> errorMap = new Dictionary<int, string>();

        /// <summary>
        /// Field initializers run before this body, so a missing or non-numeric version setting
        /// makes construction throw in Int32.Parse. The -1 and -2 entries are the fallback text
        /// GetErrorString uses for any code not in the map.
        /// </summary>
        public OESage300()
        {
            errorMap.Add(1023, "Duplicate Order with ID: ");
            errorMap.Add(1024, "Record level validation failed.");
            errorMap.Add(6666, "Order failed on insert. Usually due to a validation failure on one of the header details of the order.");
            errorMap.Add(1000, "Unspecified failure.");
            errorMap.Add(-1, "Unknown error code: ");
            errorMap.Add(-2, "Please visit: https://docplayer.net/201136777-Sage-300-erp-accpac-com-api.html");
        }

        // Safe field setter to prevent "cannot be reset" errors
        private void SafeSetFieldValue(ACCPAC.Advantage.View view, string fieldName, string value, bool verify, string context)
        {
            // Every exception raised inside, including the format errors thrown here, is caught
            // below and rethrown wrapped with the field name, the context label and any SDK error
            // text, so callers get one message naming the failing field.
            try
            {
                // Null or empty values are skipped without touching the field, so the view keeps
                // whatever default RecordCreate or the customer lookup gave it.
                if (!string.IsNullOrEmpty(value))
                {
                    ACCPAC.Advantage.ViewField field = view.Fields.FieldByName(fieldName);
                    // Throwing on a null lookup lets the wrapper below name the missing field.
                    if (field == null)
                    {
                        throw new Exception($"Field {fieldName} not found");
                    }

                    // Handle different field types
                    object fieldValue = value;

                    // If it's a date field, ensure proper date format
                    if (field.Type == ACCPAC.Advantage.ViewFieldType.Date)
                    {
                        DateTime parsedDate;
                        // Date fields get a DateTime rather than the raw string; text that
                        // DateTime.TryParse rejects under the current culture stops the write.
                        if (DateTime.TryParse(value, out parsedDate))
                        {
                            fieldValue = parsedDate;
                        }
                        else
                        {
                            throw new Exception($"Invalid date format for field {fieldName}: {value}");
                        }
                    }
                    else if (field.Type == ACCPAC.Advantage.ViewFieldType.Decimal || 
                             field.Type == ACCPAC.Advantage.ViewFieldType.Int)
                    {
                        decimal numericValue;
                        // Both Decimal and Int fields are parsed as decimal, so "12.5" is passed
                        // as 12.5 even to an Int field, and text such as "abc" throws.
                        if (decimal.TryParse(value, out numericValue))
                        {
                            fieldValue = numericValue;
                        }
                        else
                        {
                            throw new Exception($"Invalid number format for field {fieldName}: {value}");
                        }
                    }

                    // The verify flag asks the SDK to validate the value on write; callers pass
                    // true only for customer, order number and description.
                    field.SetValue(fieldValue, verify);
                }
            }
            catch (Exception ex)
            {
                // The view's own error fields are folded in before wrapping, and the original
                // exception is kept as InnerException.
                string innerError = GetSdkErrorMessage(view, ex);
                throw new Exception($"Error setting {fieldName} in {context}: {innerError}", ex);
            }
        }

        // Helper to format common Accpac errors.
        private string GetErrorString(int errorCode, string extraInfoID, string extraInfoValue, Exception exception = null)
        {
            StringBuilder returnString = new StringBuilder();

            // Builds one line of the form value - mapped text - id; for a code not in the map,
            // such as 42, the -1 text is used and the -2 text is appended after it.
            if (errorMap.ContainsKey(errorCode))
            {
                returnString.AppendLine(extraInfoValue + " - " + errorMap[errorCode] + " - " + extraInfoID);
            }
            else
            {
                returnString.AppendLine(extraInfoValue + " - " + errorMap[-1] + " - " + extraInfoID + ". " + errorMap[-2]);
            }

            // Exception details add the message and stack trace, plus only one level of inner
            // exception.
            if (exception != null)
            {
                returnString.AppendLine("Exception Message: " + exception.Message);
                returnString.AppendLine("Stack Trace: " + exception.StackTrace);

                if (exception.InnerException != null)
                {
                    returnString.AppendLine("Inner Exception: " + exception.InnerException.Message);
                    returnString.AppendLine("Inner Stack Trace: " + exception.InnerException.StackTrace);
                }
            }
            return returnString.ToString();
        }

        // Helper to capture Sage 300 view errors, including COM details
        private string GetSdkErrorMessage(ACCPAC.Advantage.View view, Exception ex)
        {
            // Collects text from the view first and from the exception second.
            StringBuilder sb = new StringBuilder();

            // Try ERROR field
            try
            {
                // Each field read sits in its own try, so a view without that field, or a failing
                // read, adds nothing rather than hiding the original error.
                var errorField = view.Fields.FieldByName("ERROR");
                if (errorField != null && errorField.Value != null)
                    sb.AppendLine(errorField.Value.ToString());
            }
            catch { }

            // Try ERRMSG field
            try
            {
                var errmsgField = view.Fields.FieldByName("ERRMSG");
                if (errmsgField != null && errmsgField.Value != null)
                    sb.AppendLine(errmsgField.Value.ToString());
            }
            catch { }

            // Append raw exception
            if (ex != null)
            {
                // The exception message is included only when neither view field gave any text.
                if (string.IsNullOrEmpty(sb.ToString()))
                    sb.AppendLine(ex.Message);

                // Add COM error code if available
                if (ex is System.Runtime.InteropServices.COMException comEx)
                {
                    // ErrorCode is a signed int; X8 prints its 32 bits as eight hex digits, so -1
                    // becomes 0xFFFFFFFF.
                    sb.AppendLine(string.Format("COM Error Code: 0x{0:X8}", comEx.ErrorCode));
                }

                if (ex.InnerException != null)
                    sb.AppendLine("Inner error: " + ex.InnerException.Message);
            }

            // The result is never empty: with no view text and a null exception, a fixed message
            // is returned.
            return sb.Length > 0 ? sb.ToString() : "Unknown Sage 300 error.";
        }

        // Starting A Session
        //---------------------------------------------------------------------
        public void StartSession(string username, string password, string companyID)
        {
            // Any failure, including a bad login or a view that will not open, is rethrown wrapped
            // as "Failed to start Sage 300 session" with the cause as InnerException.
            try
            {
                sessionOE = new ACCPAC.Advantage.Session();
                // The program version is the version setting minus 1953; a setting of 1963 gives
                // 10, so the program ID is "OE10A" and the version "10A".
                sessionOE.Init("", "OE" + versionConversion + "A", "OE0520", versionConversion + "A");

                // Open session with password
                sessionOE.Open(username, password, companyID, DateTime.Now, 0);

                // All order views are opened from this single read-write company link; the
                // validation helpers open their own read-only links instead.
                ACCPAC.Advantage.DBLink tmpLink = sessionOE.OpenDBLink(ACCPAC.Advantage.DBLinkType.Company, ACCPAC.Advantage.DBLinkFlags.ReadWrite);
                headerView = tmpLink.OpenView("OE0520");
                detailsView = tmpLink.OpenView("OE0500");
                detailsView2 = tmpLink.OpenView("OE0999");
                orderComments = tmpLink.OpenView("OE0180");
                orderPaymentSched = tmpLink.OpenView("OE0740");
                orderFromQuotes = tmpLink.OpenView("OE0526");
                optionalFields = tmpLink.OpenView("OE0522");
                orderDetailsOptionalF = tmpLink.OpenView("OE0501");
                orderKittingDetails = tmpLink.OpenView("OE0502");
                orderBOMDetails = tmpLink.OpenView("OE0503");
                orderDetailsLotNum = tmpLink.OpenView("OE0507");
                orderDetailsSerialNum = tmpLink.OpenView("OE0508");

                // Composition ties each view to its related views so that header, lines, comments
                // and sub-detail views work on the same order. The header and detail views list
                // each other, and every other view lists its parent view.
                headerView.Compose(new ACCPAC.Advantage.View[] { detailsView, detailsView2, orderComments, orderPaymentSched, orderFromQuotes, optionalFields });
                detailsView.Compose(new ACCPAC.Advantage.View[] { headerView, orderDetailsOptionalF, orderBOMDetails, orderKittingDetails, orderDetailsSerialNum, orderDetailsLotNum });
                orderComments.Compose(new ACCPAC.Advantage.View[] { headerView, detailsView });
                orderPaymentSched.Compose(new ACCPAC.Advantage.View[] { headerView });
                orderFromQuotes.Compose(new ACCPAC.Advantage.View[] { headerView });
                optionalFields.Compose(new ACCPAC.Advantage.View[] { headerView });
                orderDetailsOptionalF.Compose(new ACCPAC.Advantage.View[] { detailsView });
                orderBOMDetails.Compose(new ACCPAC.Advantage.View[] { detailsView });
                orderKittingDetails.Compose(new ACCPAC.Advantage.View[] { detailsView });
                orderDetailsSerialNum.Compose(new ACCPAC.Advantage.View[] { detailsView });
                orderDetailsLotNum.Compose(new ACCPAC.Advantage.View[] { detailsView });

                if (headerView == null || detailsView == null)
                {
                    throw new Exception("Failed to initialize Sage 300 OE views");
                }

                // Reached only when every view opened and was composed without throwing.
                Console.WriteLine("Session started successfully and OE views composed.");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to start Sage 300 session", ex);
            }
        }
        // Validation helpers using a read-only DBLink (do not mix link types)
        private bool CustomerExists(string customerCode)
        {
            // Blank or whitespace codes return false without calling Sage. Any SDK error is logged
            // and rethrown, so a lookup failure is not mistaken for a missing customer.
            try
            {
                customerCode = customerCode?.Trim();
                if (string.IsNullOrWhiteSpace(customerCode)) return false;

                // The read-only link and view are disposed when the method returns, however it
                // exits.
                using var readLink = sessionOE.OpenDBLink(ACCPAC.Advantage.DBLinkType.Company, ACCPAC.Advantage.DBLinkFlags.ReadOnly);
                using var view = readLink.OpenView("AR0024");
                view.Fields.FieldByName("IDCUST").SetValue(customerCode, false);
                // Sets the key field, then reads by it; Read(false) returns true only when a
                // record with that code is found.
                bool found = view.Read(false);
                Console.WriteLine($"CustomerExists('{customerCode}') => {found}");
                return found;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"CustomerExists failed for '{customerCode}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern as CustomerExists against the location view, keyed by LOCATION.
        /// </summary>
        private bool WarehouseExists(string warehouseCode)
        {
            try
            {
                warehouseCode = warehouseCode?.Trim();
                if (string.IsNullOrWhiteSpace(warehouseCode)) return false;

                using var readLink = sessionOE.OpenDBLink(ACCPAC.Advantage.DBLinkType.Company, ACCPAC.Advantage.DBLinkFlags.ReadOnly);
                using var view = readLink.OpenView("IC0370");
                view.Fields.FieldByName("LOCATION").SetValue(warehouseCode, false);
                bool found = view.Read(false);
                Console.WriteLine($"WarehouseExists('{warehouseCode}') => {found}");
                return found;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WarehouseExists failed for '{warehouseCode}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern keyed by ITEMNO; it is called once per order line, so each line
        /// opens and closes its own read-only link.
        /// </summary>
        private bool ItemExists(string itemCode)
        {
            try
            {
                itemCode = itemCode?.Trim();
                if (string.IsNullOrWhiteSpace(itemCode)) return false;

                using var readLink = sessionOE.OpenDBLink(ACCPAC.Advantage.DBLinkType.Company, ACCPAC.Advantage.DBLinkFlags.ReadOnly);
                using var view = readLink.OpenView("IC0310");
                view.Fields.FieldByName("ITEMNO").SetValue(itemCode, false);
                bool found = view.Read(false);
                Console.WriteLine($"ItemExists('{itemCode}') => {found}");
                return found;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ItemExists failed for '{itemCode}': {ex.Message}");
                throw;
            }
        }
        // Creating New Order
        //---------------------------------------------------------------------
        public void NewSage300Order(OrderEntry ImportedOrder, string username)
        {
            // Header values are copied into locals first; CustomerCode and WarehouseCode are
            // trimmed again below before they are used.
            string OrderID = ImportedOrder.OrderHeader.OrderID;
            string OrderNumber = ImportedOrder.OrderHeader.OrderNumber;
            string OrderDesc = ImportedOrder.OrderHeader.OrderDesc;
            string OrderDate = ImportedOrder.OrderHeader.OrderDate;
            string CustomerCode = ImportedOrder.OrderHeader.CustomerCode;
            string ShipToLocCode = ImportedOrder.OrderHeader.ShipToLocCode;
            string CustomerReference = ImportedOrder.OrderHeader.CustomerReference;
            string CustomerPoNumber = ImportedOrder.OrderHeader.CustomerPoNumber;
            string DeliveryDate = ImportedOrder.OrderHeader.DeliveryDate;
            string User = ImportedOrder.OrderHeader.User;
            string WarehouseCode = ImportedOrder.OrderHeader.WarehouseCode;
            string OrderDiscPerc = ImportedOrder.OrderHeader.OrderDiscPerc;
            string OrderComment = ImportedOrder.OrderHeader.OrderComment;
            string OrderShipDate = ImportedOrder.OrderHeader.OrderShipDate;

            // The timestamp is taken in South Africa Standard Time and stored with that zone's
            // offset. FindSystemTimeZoneById throws if the machine has no zone with this ID, and
            // because this runs outside the try below, that failure is not recorded in a response.
            TimeZoneInfo saTimeZone = TimeZoneInfo.FindSystemTimeZoneById("South Africa Standard Time");
            DateTime saTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, saTimeZone);

            // Each order gets a fresh Response, and EnterItems writes into this same object.
            response = new Response();
            response.erpUser = username;
            response.telrenixDocumentNumber = OrderID;
            response.erpServerTimeStamp = new DateTimeOffset(saTime, saTimeZone.GetUtcOffset(saTime));
            response.customer = CustomerCode;

            try
            {
                Console.WriteLine("Calling RecordCreate method");
                // Starts a new header record in memory without inserting it; the header is stored
                // only by the Insert that follows the lines.
                headerView.RecordCreate(ACCPAC.Advantage.ViewRecordCreate.NoInsert);

                Console.WriteLine("Validating that the customer exists in the company");
                CustomerCode = CustomerCode?.Trim();
                // Customer is mandatory: a blank code, or one that is not found, throws before any
                // header field is written.
                if (string.IsNullOrEmpty(CustomerCode) || !CustomerExists(CustomerCode))
                {
                    throw new Exception($"Customer code '{CustomerCode}' does not exist in Sage 300. Please check the customer code in your import file.");
                }

                Console.WriteLine("Validation complete");

                // Customer must be set first with verify=true to validate and auto-fill
                SafeSetFieldValue(headerView, "CUSTOMER", CustomerCode, true, "Customer");

                Console.WriteLine("Validating that the warehouse exists in the company");
                WarehouseCode = WarehouseCode?.Trim();
                // Warehouse is optional: a blank code skips the check, but a code that is given
                // must exist.
                if (!string.IsNullOrEmpty(WarehouseCode) && !WarehouseExists(WarehouseCode))
                {
                    throw new Exception($"Warehouse/location code '{WarehouseCode}' does not exist in Sage 300. Please check the warehouse/location code in your import file.");
                }
                Console.WriteLine("Validation complete");

                // Set all other header fields with safe setter
                if (!string.IsNullOrEmpty(OrderNumber))
                {
                    // ORDNUMBER and DESC are written with verify true; the remaining header fields
                    // use false.
                    SafeSetFieldValue(headerView, "ORDNUMBER", OrderNumber, true, "Order Number");
                }

                if (!string.IsNullOrEmpty(OrderDesc))
                {
                    SafeSetFieldValue(headerView, "DESC", OrderDesc, true, "Description");
                }

                if (!string.IsNullOrEmpty(OrderDate))
                {
                    // On a date field the string is parsed by SafeSetFieldValue, so an unparsable
                    // date aborts the whole order.
                    SafeSetFieldValue(headerView, "ORDDATE", OrderDate, false, "Order Date");
                }

                if (!string.IsNullOrEmpty(ShipToLocCode))
                {
                    SafeSetFieldValue(headerView, "SHIPTO", ShipToLocCode, false, "Ship To");
                }

                if (!string.IsNullOrEmpty(CustomerReference))
                {
                    SafeSetFieldValue(headerView, "REFERENCE", CustomerReference, false, "Reference");
                }

                if (!string.IsNullOrEmpty(CustomerPoNumber))
                {
                    SafeSetFieldValue(headerView, "PONUMBER", CustomerPoNumber, false, "PO Number");
                }

                if (!string.IsNullOrEmpty(DeliveryDate))
                {
                    SafeSetFieldValue(headerView, "REQUESDATE", DeliveryDate, false, "Delivery Date");
                }

                if (!string.IsNullOrEmpty(User))
                {
                    // The rep takes the first salesperson slot, slots 2 to 5 are set to their
                    // minimum, and the split for slot 1 is set to 100, so the whole sale is
                    // credited to one rep.
                    SafeSetFieldValue(headerView, "SALESPER1", User, false, "Sales Person");
                    headerView.Fields.FieldByName("SALESPER2").SetToMin();
                    headerView.Fields.FieldByName("SALESPER3").SetToMin();
                    headerView.Fields.FieldByName("SALESPER4").SetToMin();
                    headerView.Fields.FieldByName("SALESPER5").SetToMin();
                    SafeSetFieldValue(headerView, "SALESPLT1", "100", false, "Sales Split");
                }

                if (!string.IsNullOrEmpty(WarehouseCode))
                {
                    // LOCATION is written only after WarehouseExists has passed above.
                    SafeSetFieldValue(headerView, "LOCATION", WarehouseCode, false, "Location");
                }

                if (!string.IsNullOrEmpty(OrderDiscPerc))
                {
                    SafeSetFieldValue(headerView, "INVDISCPER", OrderDiscPerc, false, "Discount");
                }

                if (!string.IsNullOrEmpty(OrderComment))
                {
                    SafeSetFieldValue(headerView, "COMMENT", OrderComment, false, "Comment");
                }

                if (!string.IsNullOrEmpty(OrderShipDate))
                {
                    SafeSetFieldValue(headerView, "EXPDATE", OrderShipDate, false, "Ship Date");
                }

                // Enter order line items
                EnterItems(ImportedOrder);

                // The header is inserted after the lines, so an order with a failing line is not
                // stored at all.
                headerView.Insert();

                // The number is read back after Insert, so the response records the number Sage
                // holds for the order rather than the imported OrderNumber.
                string allocatedDocNum = headerView.Fields.FieldByName("ORDNUMBER").Value.ToString();

                response.messageReceivedFromERP = "Telrenix order #" + OrderID + " successfully imported into Sage 300 as " + allocatedDocNum + ".";
                response.allocatedDocumentNumber = allocatedDocNum;

                // Update runs after the success text is set, so if it throws, the catch below
                // overwrites messageReceivedFromERP with the failure text.
                headerView.Update();

            }
            catch (Exception ex)
            {
                // A failure from a line has already had its code and message recorded by
                // EnterItems, and they are kept.
                int returnCode = headerView.LastReturnCode;
                // SDK text is read from the header view even when a line failed, but it is stored
                // only if EnterItems left responseErrorMessage empty.
                string sdkError = GetSdkErrorMessage(headerView, ex);

                response.messageReceivedFromERP = "Telrenix order #" + OrderID + " failed to import into Sage 300.";
                if (string.IsNullOrEmpty(response.responseErrorMessage))
                {
                    response.responseErrorCode = returnCode;
                    response.responseErrorMessage = sdkError;
                }
                // Every failure marks the document as not accepted and rethrows, so the caller
                // gets the exception and can still read the response.
                response.erpStatusForSubmittedDocument = false;

                // Rethrow exception
                throw; 
            }
        }
        // Enter order line items
        //---------------------------------------------------------------------
        public void EnterItems(OrderEntry ImportedOrder)
        {
            // The first line gets LINENUM 0, the second 1, and so on.
            int i = 0;
            // Price mismatches are collected here and written to the response only if every line
            // succeeds.
            StringBuilder warningBuilder = new StringBuilder();

            foreach (var detail in ImportedOrder.OrderDetails)
            {
                   
                // A failure on any line records its error in the response and rethrows, so later
                // lines are not attempted and the header is never inserted.
                try
                {
                    // Validate product code exists in Sage 300 prior to creating detail
                    string productCode = detail.ProductCode?.Trim();
                    // A blank or unknown product code stops the whole order before the detail
                    // record is created.
                    if (string.IsNullOrEmpty(productCode) || !ItemExists(productCode))
                    {
                        throw new Exception($"Item code '{productCode}' does not exist in Sage 300. Please check the product code in your import file.");
                    }

                    // Call record create
                    detailsView.RecordCreate(ACCPAC.Advantage.ViewRecordCreate.NoInsert);

                    detailsView.Fields.FieldByName("LINENUM").SetValue(i, false);
                    i++;

                    // Mandatory Fields
                    detailsView.Fields.FieldByName("ITEM").SetValue(productCode, false);


                    // Quantity must be a whole number: "3" is accepted, while "2.5" or an empty
                    // cell throws.
                    if (int.TryParse(detail.Quantity, out int parsedQty))
                    {
                        detailsView.Fields.FieldByName("QTYORDERED").SetValue(parsedQty, false);
                    }
                    else
                    {
                        throw new Exception("Invalid input for Quantity: " + detail.Quantity);
                    }

                    // Optional
                    if (!string.IsNullOrEmpty(detail.UnitName))
                    {
                        detailsView.Fields.FieldByName("ORDUNIT").SetValue(detail.UnitName, false);
                    }

                    if (!string.IsNullOrEmpty(detail.UnitPrice))
                    {
                        // UnitPrice is passed as the raw string with verify true, unlike the other
                        // optional fields.
                        detailsView.Fields.FieldByName("UNITPRICE").SetValue(detail.UnitPrice, true);
                    }

                    if (!string.IsNullOrEmpty(detail.Quote))
                    {
                        detailsView.Fields.FieldByName("QUONUMBER").SetValue(detail.Quote, false);
                    }

                    if (!string.IsNullOrEmpty(detail.PriceList))
                    {
                        detailsView.Fields.FieldByName("PRICELIST").SetValue(detail.PriceList, false);
                    }

                    // Line discount is set after the line is inserted.
                    detailsView.Insert();

                    //calculate the line discount and put the Disount amount
                    if (!string.IsNullOrEmpty(detail.LineDiscount))
                    {
                        // The discount is parsed as float and saved with Update after the line is
                        // already inserted, so text that TryParse rejects throws after Insert.
                        float discount;
                        if (!float.TryParse(detail.LineDiscount, out discount))
                        {
                            throw new Exception("Invalid input for Line Discount: " + detail.LineDiscount);
                        }
                        //Line Discount
                        detailsView.Fields.FieldByName("DISCPER").SetValue(discount, false);
                        detailsView.Update();

                    }

                    // Verify real time order is correct
                    if (!string.IsNullOrEmpty(detail.Price))
                    {
                        double calculatedOrderTotal;
                        // The line's DISORDMISC value is compared with the imported Price; a
                        // failed parse leaves 0 on that side.
                        double.TryParse(detailsView.Fields.FieldByName("DISORDMISC").Value.ToString(), out calculatedOrderTotal);

                        double importOrderTotal;
                        double.TryParse(detail.Price, out importOrderTotal);

                        // Both totals are rounded to whole numbers with banker's rounding before
                        // comparing: 100.4 and 99.6 both give 100 and match, while 100.6 and 99.4
                        // give 101 and 99 and add a warning. A mismatch never stops the import.
                        if (Math.Round(importOrderTotal) != Math.Round(calculatedOrderTotal))
                        {
                            string warning = $"Warning: Line total does not match entered order total. Check discount.\n" +
                                             $"Telrenix order line total: {detail.Price}\n" +
                                             $"Sage 300 populated order total: {calculatedOrderTotal}\n";
                            
                            warningBuilder.AppendLine(warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The code comes from the detail view's last call; for a failed item check or
                    // parse that is whichever SDK call ran before it.
                    int returnCode = detailsView.LastReturnCode;
                    string sdkError = GetSdkErrorMessage(detailsView, ex);

                    response.messageReceivedFromERP = "Telrenix order #" + response.telrenixDocumentNumber + " failed to import into Sage 300.";
                    response.responseErrorCode = returnCode;
                    // The message is appended, not assigned, and the non-empty result keeps
                    // NewSage300Order's catch from replacing it with header-view text.
                    response.responseErrorMessage += sdkError;
                    response.erpStatusForSubmittedDocument = false;

                    // Rethrow exception
                    throw; 
                }
            }

            // Append all warnings at once if any exist
            if (warningBuilder.Length > 0)
            {
                // Warnings are appended to any text already in the response.
                response.responseWarningMessage += warningBuilder.ToString();
            }

        }


    }


}
