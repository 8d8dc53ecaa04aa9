/*
 * Imports order CSV files from the configured folder one at a time through a single OESage300
 * session. ProcessOrdersAsync lists the folder and starts the session once. For each .csv file it
 * builds an OrderEntry, submits it, and moves the file to the success folder with a Results.txt
 * beside it. Any failure sends the file to the failed folder with an Error.txt instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ImportCSV.Configuration;

namespace ImportCSV.Services
{
    public class OrderImportService
    {
        private readonly ImportConfiguration _config;
        /// <summary>
        /// One session is shared by every file in the run, and its response field carries the
        /// latest reply to the log writers.
        /// </summary>
        private readonly OESage300 _sage;

        public OrderImportService(ImportConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Validating here makes bad settings throw before any folder is read.
            _config.Validate();
            _sage = new OESage300();
        }

        /// <summary>
        /// With singleOrderPerRun, stops after the first .csv file it processed, imported or
        /// failed; the rest stay for the next run.
        /// </summary>
        public async Task ProcessOrdersAsync(bool singleOrderPerRun)
        {
            // Lists files in the top folder only, not in subfolders; non-.csv entries are filtered
            // inside the loop.
            var orderFiles = Directory.GetFiles(_config.FileLocation);
            if (!orderFiles.Any())
            {
                // An empty folder returns before any session is started.
                return;
            }

            Console.WriteLine("Starting Sage 300 session...");
            _sage.StartSession(_config.Username, _config.Password, _config.Database);
            Console.WriteLine("Session started successfully!");

            foreach (var orderFile in orderFiles)
            {
                // The comparison is case-sensitive, so order1.CSV is skipped and stays in the
                // folder.
                if (Path.GetExtension(orderFile) != ".csv")
                    continue;

                // Cleared so that a file failing before it reaches Sage 300 does not log the
                // response of the file before it.
                _sage.response = null;
                try
                {
                    await ProcessOrderFileAsync(orderFile);
                }
                catch (Exception ex)
                {
                    await HandleOrderProcessingErrorAsync(orderFile, ex);
                }

                if (singleOrderPerRun)
                    break;
            }
        }

        /// <summary>
        /// Runs the synchronous steps on a thread-pool thread. The file reaches the success folder
        /// only if reading, submitting and moving all succeed.
        /// </summary>
        private async Task ProcessOrderFileAsync(string orderFile)
        {
            await Task.Run(() =>
            {
                var order = new OrderEntry();
                
                Console.WriteLine("Loading header details...");
                order.ImportHeaderFromCsv(orderFile);
                
                Console.WriteLine("Loading line details...");
                order.ImportDetailFromCsv(orderFile);
                
                Console.WriteLine("Order object built with headers and details. Now creating a new Sage order.");
                _sage.NewSage300Order(order, _config.Username);
                
                Console.WriteLine("Response received from Sage - moving order to failed or successful import folder");
                MoveAndLogSuccess(orderFile);
            });
        }

        private void MoveAndLogSuccess(string orderFile)
        {
            var successPath = Path.Combine(_config.SuccessfullyImportedFileLocation, Path.GetFileName(orderFile));
            File.Move(orderFile, successPath);
            
            var resultsPath = successPath + "Results.txt";
            var response = JsonConvert.SerializeObject(_sage.response, Formatting.Indented);
            File.WriteAllText(resultsPath, response);
        }

        private async Task HandleOrderProcessingErrorAsync(string orderFile, Exception error)
        {
            await Task.Run(() =>
            {
                try
                {
                    var failedPath = Path.Combine(_config.FailedImportedFileLocation, Path.GetFileName(orderFile));
                    File.Move(orderFile, failedPath);
                    
                    // Gives order1.csvError.txt for order1.csv; this file's Sage response (null
                    // when it failed before reaching Sage 300) comes first, then the exception text.
                    var errorPath = failedPath + "Error.txt";
                    var response = JsonConvert.SerializeObject(_sage.response, Formatting.Indented);
                    File.WriteAllText(errorPath, $"{response}\n\n\n{error}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Order Entry failed. Failed to write log file");
                    // The rethrow leaves the loop in ProcessOrdersAsync, so the remaining files
                    // wait for the next run while Main prints the message and exits with code 1.
                    throw new OrderImportException("Failed to handle order processing error", ex);
                }
            });
        }
    }

    /// <summary>
    /// Raised when a failed file cannot be moved or logged.
    /// </summary>
    public class OrderImportException : Exception
    {
        public OrderImportException(string message) : base(message) { }
        public OrderImportException(string message, Exception inner) : base(message, inner) { }
    }
}
