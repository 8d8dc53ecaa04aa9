/*
 * Runs the built ImportCSV program end to end, one child `dotnet` process per call, against a
 * fresh temporary root for each test. The constructor copies the build output, seeds a company
 * folder with the customer, location and item records of the SAMLTD sample company, creates the
 * new, imported and failed folders, and writes the config file. Each test writes CSV orders into
 * the new folder with Order and Row, then runs the program with switches. It then checks the exit
 * code, the console text, which folder each file ended in, the JSON result or error logs, and the
 * header and line files through Stored. Dispose deletes the whole root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace ImportCSV.Tests
{
    /// <summary>
    /// Runs ImportCSV as its users do, `dotnet ImportCSV.dll ...`, from a temporary copy of its build
    /// output whose ImportCSV.dll.config points at temporary folders and a copy of the sample company.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The header row every Order file starts with; Row must emit its 24 values in this same
        /// order.
        /// </summary>
        private const string Columns = "ID,Order number,Order description,Date,Customer master code,Customer branch code,Reference,PO number,Delivery date,Rep code,Warehouse code,Discount,Comment,Ship date,Product code,Quantity,Unit name,Unit price,Line discount percentage,Quote,Price list,Price,Tax,Prices include tax";

        /// <summary>
        /// A new GUID per test instance keeps tests that run in parallel from sharing folders or
        /// company files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ImportCSV.Tests", Guid.NewGuid().ToString("N"));
        private string App => Path.Combine(root, "app");
        private string New => Path.Combine(root, "new");
        private string Imported => Path.Combine(root, "imported");
        private string Failed => Path.Combine(root, "failed");
        private string Company => Path.Combine(root, "company");

        public ProgramTests()
        {
            // Maps the test assembly's output folder to the program's by replacing the tests path
            // segment with src, so both projects must build into matching configuration and
            // framework subfolders.
            Copy(AppContext.BaseDirectory.Replace(Path.Combine("tests", "ImportCSV.Tests"), "src"), App);
            Directory.CreateDirectory(Company);
            // Only customers, locations and items are seeded, so OE0520 and OE0500 do not exist
            // until a run stores an order; the views read a missing file as an empty list.
            foreach (var viewID in new[] { "AR0024", "IC0370", "IC0310" })
                File.Copy(Path.Combine(App, "Companies", "SAMLTD", viewID + ".json"), Path.Combine(Company, viewID + ".json"));
            Directory.CreateDirectory(New);
            Directory.CreateDirectory(Imported);
            Directory.CreateDirectory(Failed);
            // Writes the default settings; a test that needs another value calls Configure again,
            // which overwrites the whole file before Run.
            Configure();
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void Help_PrintsUsage()
        {
            var (code, output) = Run("--help");

            Assert.Equal(0, code);
            Assert.Contains("Usage:", output);
        }

        [Fact]
        public void MissingOrderArgument_PrintsErrorAndUsage_ImportsNothing()
        {
            // The file staying in New afterwards is the evidence that no import happened, since
            // the exit code is still 0.
            Order("a.csv", Row("T1", "", "1200", "A1-103/0", "1"));

            var (code, output) = Run("/singleorderperrun");

            Assert.Equal(0, code);
            Assert.Contains("Error: Missing required /Order or /Orders argument", output);
            Assert.Contains("Usage:", output);
            Assert.True(File.Exists(Path.Combine(New, "a.csv")));
        }

        [Fact]
        public void EmptySetting_NamesProperty_ExitsOne_MovesNothing()
        {
            // Empties one setting; the program is expected to name it, capitalised, in its error.
            Configure("password", "");
            Order("a.csv", Row("T1", "", "1200", "A1-103/0", "1"));

            var (code, output) = Run("/Order");

            Assert.Equal(1, code);
            Assert.Contains("Error: ", output);
            Assert.Contains("Password", output);
            Assert.True(File.Exists(Path.Combine(New, "a.csv")));
        }

        [Fact]
        public void ImportsEachCsvOrder_WithLinesAndAllocatedNumber()
        {
            // a.csv supplies its own order number, and its second item is given in lower case yet
            // is expected stored as A1-105/0.
            Order("a.csv",
                Row("T1", "SO-100", "1200", "A1-103/0", "2", unitPrice: "50.00"),
                Row("T1", "SO-100", "1200", "a1-105/0", "3", discount: "10"));
            // With no order number, Insert counts stored numbers starting with ORD (SO-100 does
            // not), 0 + 1, giving ORD000001 whichever file is imported first.
            Order("b.csv",
                Row("T2", "", "1300", "A1-400/0", "1"),
                Row("T2", "", "1300", "A1-103/0", "4"));
            // Anything not ending in .csv must be left where it is.
            File.WriteAllText(Path.Combine(New, "notes.txt"), "not an order");

            // The lower-case switch is expected to be accepted.
            var (code, _) = Run("/orders");

            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(New, "notes.txt")));
            foreach (var (file, number) in new[] { ("a.csv", "SO-100"), ("b.csv", "ORD000001") })
            {
                Assert.True(File.Exists(Path.Combine(Imported, file)));
                var response = JsonNode.Parse(File.ReadAllText(Path.Combine(Imported, file + "Results.txt")));
                Assert.True((bool)response["erpStatusForSubmittedDocument"]);
                Assert.Equal(number, (string)response["allocatedDocumentNumber"]);
                var stamp = DateTimeOffset.Parse((string)response["erpServerTimeStamp"]);
                Assert.Equal(TimeSpan.FromHours(2), stamp.Offset);
                Assert.InRange(DateTimeOffset.UtcNow - stamp, TimeSpan.Zero, TimeSpan.FromMinutes(5));
            }
            var headers = Stored("OE0520");
            // Descending order puts SO-100 before ORD000001 ('S' sorts after 'O'), so the check
            // does not depend on import order.
            Assert.Equal(new[] { "SO-100", "ORD000001" }, headers.Select(h => (string)h["ORDNUMBER"]).OrderByDescending(n => n));
            var a = headers.Single(h => (string)h["ORDNUMBER"] == "SO-100");
            Assert.Equal("1200", (string)a["CUSTOMER"]);
            Assert.Equal("JS", (string)a["SALESPER1"]);
            Assert.Equal(100m, (decimal)a["SALESPLT1"]);
            Assert.Equal("PO1", (string)a["PONUMBER"]);
            Assert.StartsWith("2026-12-13", (string)a["ORDDATE"]);
            // Each total is QTYORDERED × UNITPRICE × (100 − DISCPER) / 100; rows with no unit
            // price take the item's stored price, e.g. quantity 4 giving 210.
            var lines = Stored("OE0500").ToDictionary(l => (string)l["ORDNUMBER"] + " " + (string)l["ITEM"], l => (decimal)l["DISORDMISC"]);
            Assert.Equal(new Dictionary<string, decimal>
            {
                ["SO-100 A1-103/0"] = 100m,        // 2 x 50.00 given
                ["SO-100 A1-105/0"] = 215.865m,    // 3 x 79.95 of the item, less 10 %
                ["ORD000001 A1-400/0"] = 120m,
                ["ORD000001 A1-103/0"] = 210m
            }, lines);
        }

        [Fact]
        public void FailedOrders_MoveToFailedWithResponseAndException_OthersStillRun()
        {
            // Seeds a stored header SO-1 so used.csv's number fails verification with return code
            // 1023.
            File.WriteAllText(Path.Combine(Company, "OE0520.json"), "[{\"ORDNUMBER\": \"SO-1\"}]");
            // Each file below fails for one reason, matched against its error log further down;
            // good.csv must still import after them.
            Order("customer.csv", Row("T1", "", "9999", "A1-103/0", "1"));
            Order("warehouse.csv", Row("T2", "", "1200", "A1-103/0", "1", warehouse: "9"));
            // The first line is valid and the second is not, which tests that a failure part-way
            // leaves nothing of the order stored.
            Order("item.csv", Row("T3", "", "1200", "A1-103/0", "1"), Row("T3", "", "1200", "NOPE", "1"));
            Order("quantity.csv", Row("T4", "", "1200", "A1-103/0", "2.5"));
            Order("date.csv", Row("T5", "", "1200", "A1-103/0", "1", date: "2026-13-45"));
            Order("discount.csv", Row("T9", "", "1200", "A1-103/0", "1", discount: "ten"));
            Order("used.csv", Row("T6", "SO-1", "1200", "A1-103/0", "1"));
            File.WriteAllText(Path.Combine(New, "column.csv"), "ID,Order number,Date,Customer master code,Product code,Quantity\nT7,,2026-12-13,1200,A1-103/0,1\n");
            Order("good.csv", Row("T8", "", "1200", "A1-103/0", "1"));

            // Failed orders do not change the exit code.
            var (code, _) = Run("/Order");

            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(Imported, "good.csvResults.txt")));
            var expected = new Dictionary<string, string>
            {
                ["customer.csv"] = "Customer code '9999' does not exist",
                ["warehouse.csv"] = "Warehouse/location code '9' does not exist",
                ["item.csv"] = "Item code 'NOPE' does not exist",
                ["quantity.csv"] = "Invalid input for Quantity: 2.5",
                ["date.csv"] = "Invalid date format for field ORDDATE",
                ["discount.csv"] = "Invalid input for Line Discount: ten",
                ["used.csv"] = "\"responseErrorCode\": 1023",
                ["column.csv"] = "Header with name 'Order description' was not found"
            };
            foreach (var (file, text) in expected)
            {
                Assert.True(File.Exists(Path.Combine(Failed, file)), file);
                var log = File.ReadAllText(Path.Combine(Failed, file + "Error.txt"));
                Assert.Contains(text, log);
                Assert.DoesNotContain("\"erpStatusForSubmittedDocument\": true", log);
                // column.csv fails while its CSV is read, and its log is only required to carry
                // the message, not a false status.
                if (file != "column.csv")
                    Assert.Contains("\"erpStatusForSubmittedDocument\": false", log);
            }
            // Lines are held by the header view until the header is stored, so item.csv's good
            // first line is never written.
            Assert.Equal(2, Stored("OE0520").Count);    // SO-1 and good.csv's order; no part of a failed one
            Assert.Single(Stored("OE0500"));
        }

        [Fact]
        public void LineTotalMismatch_IsImportedWithWarningNamingBothTotals()
        {
            Order("a.csv",
                Row("T1", "", "1200", "A1-103/0", "2", price: "50"),
                Row("T1", "", "1200", "A1-105/0", "3", discount: "10", price: "215.87"));

            Run("/Order");

            var response = JsonNode.Parse(File.ReadAllText(Path.Combine(Imported, "a.csvResults.txt")));
            var warning = (string)response["responseWarningMessage"];
            Assert.Contains("Telrenix order line total: 50\n", warning);
            Assert.Contains("Sage 300 populated order total: 105\n", warning);
            Assert.DoesNotContain("215", warning);
            // A mismatch only warns; both lines are still stored.
            Assert.Equal(2, Stored("OE0500").Count);
        }

        [Fact]
        public void UnknownCompany_FailsToStartSession_LeavesFiles()
        {
            // A rooted path that does not exist, so opening the company throws.
            Configure("database", Path.Combine(root, "nocompany"));
            Order("a.csv", Row("T1", "", "1200", "A1-103/0", "1"));

            var (code, output) = Run("/Order");

            Assert.Equal(1, code);
            Assert.Contains("Error: Failed to start Sage 300 session", output);
            Assert.True(File.Exists(Path.Combine(New, "a.csv")));
        }

        [Fact]
        public void EmptyFolder_EndsBeforeSessionStarts()
        {
            // With no CSV waiting, the program must finish before it tries the bad company.
            Configure("database", Path.Combine(root, "nocompany"));

            var (code, output) = Run("/Order");

            Assert.Equal(0, code);
            Assert.DoesNotContain("Starting Sage 300 session", output);
        }

        [Fact]
        public void FailedFolderMissing_FailsToWriteLog_ExitsOne()
        {
            // With the failed folder gone, the error log for the unknown customer cannot be
            // written, which turns into exit code 1.
            Directory.Delete(Failed);
            Order("a.csv", Row("T1", "", "9999", "A1-103/0", "1"));

            var (code, output) = Run("/Order");

            Assert.Equal(1, code);
            Assert.Contains("Order Entry failed. Failed to write log file", output);
            Assert.Contains("Error: Failed to handle order processing error", output);
        }

        [Fact]
        public void SingleOrderPerRun_ProcessesOneOrder()
        {
            Order("a.csv", Row("T1", "", "1200", "A1-103/0", "1"));
            Order("b.csv", Row("T2", "", "1200", "A1-103/0", "1"));

            // Which of the two files goes first is not checked, only that exactly one moves.
            var (code, _) = Run("/Order", "/singleorderperrun");

            Assert.Equal(0, code);
            Assert.Single(Directory.GetFiles(Imported, "*.csv"));
            Assert.Single(Directory.GetFiles(New, "*.csv"));
        }

        [Fact]
        public void AddDelay_KeepsProcessRunningAfterImport()
        {
            Order("a.csv", Row("T1", "", "1200", "A1-103/0", "1"));

            // The process is polled rather than awaited, because with this switch it keeps running
            // after the import.
            using var process = Start("/Order", "/adddelay");
            try
            {
                var results = Path.Combine(Imported, "a.csvResults.txt");
                // Waits up to 60 s in 100 ms steps for the results file, then requires the process
                // to still be alive 3 s later.
                for (var waited = 0; !File.Exists(results) && waited < 60000; waited += 100)
                    Thread.Sleep(100);
                Assert.True(File.Exists(results));
                Assert.False(process.WaitForExit(3000));
            }
            finally
            {
                // Kills the whole process tree so nothing keeps files in root open when Dispose
                // deletes it.
                process.Kill(true);
            }
        }

        /// <summary>
        /// Blank optional columns make the program fall back, e.g. an empty unit price is filled
        /// from the item record.
        /// </summary>
        private static string Row(string id, string number, string customer, string item, string quantity,
            string unitPrice = "", string discount = "", string price = "", string date = "2026-12-13", string warehouse = "1")
        {
            return $"{id},{number},Order {id},{date},{customer},,REF,PO1,2026-12-20,JS,{warehouse},,Comment,2026-12-18,{item},{quantity},Ea.,{unitPrice},{discount},,,{price},15,false";
        }

        private void Order(string name, params string[] rows)
        {
            File.WriteAllLines(Path.Combine(New, name), new[] { Columns }.Concat(rows));
        }

        private List<JsonNode> Stored(string viewID)
        {
            // Throws if the view file does not exist, so call it only once a run or the test has
            // written that view.
            return JsonNode.Parse(File.ReadAllText(Path.Combine(Company, viewID + ".json"))).AsArray().ToList();
        }

        private void Configure(string key = null, string value = null)
        {
            // The database value is a rooted path, so Session.Open's Path.Combine returns it as is
            // instead of a folder under Companies.
            var settings = new Dictionary<string, string>
            {
                ["username"] = "ADMIN",
                ["password"] = "ADMIN",
                ["database"] = Company,
                ["fileLocation"] = New,
                ["succesfullyImportedFileLocation"] = Imported,
                ["failedImportedFileLocation"] = Failed,
                ["version"] = "2025",
                ["alwaysOverwrite"] = "false",
                ["delimiter"] = ","
            };
            if (key != null)
                settings[key] = value;
            // Written beside ImportCSV.dll under the name .NET Framework-style configuration reads
            // for that assembly.
            File.WriteAllText(Path.Combine(App, "ImportCSV.dll.config"),
                "<configuration><appSettings>" + string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) + "</appSettings></configuration>");
        }

        private Process Start(params string[] args)
        {
            // Only standard output is captured; ArgumentList passes each argument unquoted as its
            // own item.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = root };
            info.ArgumentList.Add(Path.Combine(App, "ImportCSV.dll"));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        private (int code, string output) Run(params string[] args)
        {
            using var process = Start(args);
            // Reads output asynchronously before waiting, so a full pipe buffer cannot block the
            // child while the test waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "the program did not end");
            return (process.ExitCode, output.Result);
        }

        private static void Copy(string from, string to)
        {
            // Recreates the folder tree file by file; File.Copy does not overwrite, which the
            // fresh root makes safe.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
