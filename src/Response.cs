using ImportCSV;
using System;

namespace ImportCSV
{
    /// <summary>
    /// Outcome of one import, reported back. The field names are used as they stand, so renaming
    /// any of them changes the output.
    /// </summary>
    class Response
    {
        /*
         *  This class defines the Response object and contains the outcome of an imported order 
         */

        // public members that describe a Response object
        public string allocatedDocumentNumber { get; set; }
        public string telrenixDocumentNumber { get; set; }
        public DateTimeOffset erpServerTimeStamp { get; set; }
        public string erpUser { get; set; }
        public string erpType = "Sage 300 Accpacc";
        public string errorNotificationVersion = "1.0";
        public string customer { get; set; }
        /// <summary>
        /// Starts out true and is set false by any failure path.
        /// </summary>
        public bool erpStatusForSubmittedDocument = true;
        public string messageReceivedFromERP = "";
        public string telrenixDocumentType = "order";
        public string responseErrorMessage = "";
        public string responseWarningMessage = "";
        /// <summary>
        /// The failure paths do not fill this field.
        /// </summary>
        public string failedLines = "";
        /// <summary>
        /// Holds the view's LastReturnCode when a step fails; stays 0 on success.
        /// </summary>
        public int responseErrorCode = 0;
    }
}
