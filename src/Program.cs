/*
 * Command-line entry point that checks the flags, loads settings from the application
 * configuration file and hands them to OrderImportService for one pass over the input folder. The
 * service's constructor validates those settings. Any exception along the way is printed and ends
 * the process with exit code 1.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using ImportCSV.Configuration;
using ImportCSV.Services;

namespace ImportCSV
{
    class Program
    {
        static async Task Main(string[] args)
        {
            try
            {
                // Help flags are matched exactly and case-sensitively, so /H does not show help.
                if (args.Contains("/h") || args.Contains("-h") || args.Contains("--help"))
                {
                    ShowHelp();
                    return;
                }

                // Unlike the other flags, /Order and /Orders are matched in any case.
                if (!args.Contains("/Order", StringComparer.OrdinalIgnoreCase) && !args.Contains("/Orders", StringComparer.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Error: Missing required /Order or /Orders argument");
                    ShowHelp();
                    return;
                }

                var configuration = LoadConfiguration();
                var orderImportService = new OrderImportService(configuration);

                // /singleorderperrun must be typed exactly in lower case, and it limits the pass
                // to one .csv file.
                await orderImportService.ProcessOrdersAsync(args.Contains("/singleorderperrun"));

                if (args.Contains("/singleorderperrun"))
                {
                    // Exiting here skips the delay below, even when /adddelay was also given.
                    Environment.Exit(0);
                }

                if (args.Contains("/adddelay"))
                {
                    // 90000 ms is the 90-second pause named in the help text.
                    await Task.Delay(90000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
                // Also reached by validation failures, unparsable settings and
                // OrderImportException escaping the import.
                Environment.Exit(1);
            }
        }

        private static ImportConfiguration LoadConfiguration()
        {
            // A missing key yields null, which Validate later rejects. alwaysOverwrite defaults to
            // false when absent, but any value other than true or false, in any letter case, makes
            // bool.Parse throw FormatException, which Main catches.
            return new ImportConfiguration
            {
                Username = ConfigurationManager.AppSettings["username"],
                Password = ConfigurationManager.AppSettings["password"],
                Database = ConfigurationManager.AppSettings["database"],
                FileLocation = ConfigurationManager.AppSettings["fileLocation"],
                SuccessfullyImportedFileLocation = ConfigurationManager.AppSettings["succesfullyImportedFileLocation"],
                FailedImportedFileLocation = ConfigurationManager.AppSettings["failedImportedFileLocation"],
                Version = ConfigurationManager.AppSettings["version"],
                AlwaysOverwrite = bool.Parse(ConfigurationManager.AppSettings["alwaysOverwrite"] ?? "false")
            };
        }

        private static void ShowHelp()
        {
            Console.WriteLine(@"ImportCSV - Sage 300 Order Import Utility

Usage:
  ImportCSV.exe /Order [options]
  ImportCSV.exe /Orders [options]
  ImportCSV.exe /h

Required Configuration:
  - Sage 300 Username
  - Sage 300 Password
  - Sage 300 Database name
  - File location to search for new orders
  - File location for successful imports
  - File location for failed imports
  - Sage 300 Version (2025, 2024, etc.)

Options:
  /singleorderperrun   Process one order and exit
  /adddelay            Add 90 second delay after processing
  /h                   Show this help message

All configuration should be defined in the application configuration file.");
        }
    }
}
