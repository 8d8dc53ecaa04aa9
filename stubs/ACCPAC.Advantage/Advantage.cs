// Stand-in for the ERP's .NET API (namespace ACCPAC.Advantage), which these machines lack: it is
// not the ERP. It has only the members that ImportCSV calls. A company is a folder of JSON files,
// one a view ID, each an array of records (field name to value); the views read, check and store
// those records and compute line totals from their input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ACCPAC.Advantage
{
    public enum DBLinkType { Company }

    public enum DBLinkFlags { ReadWrite, ReadOnly }

    public enum ViewRecordCreate { NoInsert }

    public enum ViewFieldType { Text, Date, Decimal, Int }

    public class Session
    {
        private string companyFolder;

        public void Init(string objectHandle, string appID, string programName, string appVersion)
        {
        }

        /// <summary>
        /// Opens the company folder Companies/company beside this assembly, or company itself when
        /// it is a rooted path. Sign-in is not checked.
        /// </summary>
        public void Open(string userID, string password, string company, DateTime sessionDate, int flags)
        {
            var folder = Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), "Companies", company);
            if (!Directory.Exists(folder))
                throw new Exception($"Company {company} does not exist");
            companyFolder = folder;
        }

        public DBLink OpenDBLink(DBLinkType linkType, DBLinkFlags flags)
        {
            return new DBLink(companyFolder);
        }
    }

    public class DBLink : IDisposable
    {
        private readonly string companyFolder;

        internal DBLink(string companyFolder)
        {
            this.companyFolder = companyFolder;
        }

        public View OpenView(string viewID)
        {
            return new View(companyFolder, viewID);
        }

        /// <summary>
        /// Holds no handle to release; the files are closed after each read or write.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class View : IDisposable
    {
        // The fields of each view that ImportCSV uses, by type; the other views have none.
        private static readonly Dictionary<string, (ViewFieldType type, string names)[]> Schemas = new Dictionary<string, (ViewFieldType, string)[]>
        {
            ["OE0520"] = new[]
            {
                (ViewFieldType.Text, "ORDNUMBER CUSTOMER DESC SHIPTO REFERENCE PONUMBER SALESPER1 SALESPER2 SALESPER3 SALESPER4 SALESPER5 LOCATION COMMENT"),
                (ViewFieldType.Date, "ORDDATE REQUESDATE EXPDATE"),
                (ViewFieldType.Decimal, "SALESPLT1 INVDISCPER")
            },
            ["OE0500"] = new[]
            {
                (ViewFieldType.Int, "LINENUM"),
                (ViewFieldType.Text, "ITEM ORDUNIT QUONUMBER PRICELIST"),
                (ViewFieldType.Decimal, "QTYORDERED UNITPRICE DISCPER DISORDMISC")
            },
            ["AR0024"] = new[] { (ViewFieldType.Text, "IDCUST") },
            ["IC0370"] = new[] { (ViewFieldType.Text, "LOCATION") },
            ["IC0310"] = new[] { (ViewFieldType.Text, "ITEMNO") }
        };

        private readonly string companyFolder;
        private readonly string viewID;
        private View[] composed = new View[0];
        // On an order header: the lines entered under it, stored when the header is.
        private readonly List<Dictionary<string, object>> lines = new List<Dictionary<string, object>>();

        internal View(string companyFolder, string viewID)
        {
            this.companyFolder = companyFolder;
            this.viewID = viewID;
            Fields = new ViewFields(this, Schemas.TryGetValue(viewID, out var schema) ? schema : new (ViewFieldType, string)[0]);
        }

        public ViewFields Fields { get; }

        /// <summary>
        /// 0 after a call that worked; 1023 after an order number already stored, 1024 after any
        /// other refusal.
        /// </summary>
        public int LastReturnCode { get; internal set; }

        /// <summary>
        /// Holds no handle to release, as DBLink.
        /// </summary>
        public void Dispose()
        {
        }

        public void Compose(View[] views)
        {
            composed = views;
        }

        public void RecordCreate(ViewRecordCreate create)
        {
            LastReturnCode = 0;
            lines.Clear();
            foreach (var field in Fields.All)
                field.Value = null;
        }

        /// <summary>
        /// Loads the stored record whose fields equal those set on the view, and says whether there
        /// was one.
        /// </summary>
        public bool Read(bool lockRecord)
        {
            LastReturnCode = 0;
            var set = Fields.All.Where(f => f.Value != null).ToList();
            var record = Load(viewID).FirstOrDefault(r => set.All(f => r.TryGetValue(f.Name, out var stored) && Equals(f.Convert(stored), f.Value)));
            if (record == null)
                return false;
            foreach (var field in Fields.All)
                field.Value = record.TryGetValue(field.Name, out var stored) ? field.Convert(stored) : null;
            return true;
        }

        /// <summary>
        /// An order header gets the company's next number (ORD000001, ORD000002, ...) when it has
        /// none and is stored with its lines; an order line, priced from its item when no unit price
        /// was set, is held by the header it is composed with until the header is stored.
        /// </summary>
        public void Insert()
        {
            LastReturnCode = 0;
            if (viewID == "OE0500")
            {
                var price = Fields.FieldByName("UNITPRICE");
                if (price.Value == null)
                    price.Value = price.Convert(Load("IC0310").First(r => $"{r["ITEMNO"]}" == (string)Fields.FieldByName("ITEM").Value)["UNITPRICE"]);
                ComputeLineTotal();
                Header().lines.Add(Record());
                return;
            }
            var records = Load(viewID);
            if (viewID == "OE0520" && string.IsNullOrEmpty((string)Fields.FieldByName("ORDNUMBER").Value))
            {
                var number = records.Count(r => $"{r["ORDNUMBER"]}".StartsWith("ORD")) + 1;
                while (records.Any(r => $"{r["ORDNUMBER"]}" == $"ORD{number:D6}"))
                    number++;
                Fields.FieldByName("ORDNUMBER").Value = $"ORD{number:D6}";
            }
            records.Add(Record());
            Save(viewID, records);
            StoreLines();
        }

        /// <summary>
        /// Stores the changes to the record held: an order header with the lines entered since, or
        /// an order line, still held by its header, with its total computed again.
        /// </summary>
        public void Update()
        {
            LastReturnCode = 0;
            if (viewID == "OE0500")
            {
                ComputeLineTotal();
                var held = Header().lines;
                held[held.FindIndex(r => $"{r["LINENUM"]}" == $"{Fields.FieldByName("LINENUM").Value}")] = Record();
                return;
            }
            var record = Record();
            var records = Load(viewID);
            records[records.FindIndex(r => $"{r["ORDNUMBER"]}" == $"{record["ORDNUMBER"]}")] = record;
            Save(viewID, records);
            StoreLines();
        }

        private View Header()
        {
            return composed.First(v => v.viewID == "OE0520");
        }

        private void StoreLines()
        {
            if (lines.Count == 0)
                return;
            var stored = Load("OE0500");
            foreach (var line in lines)
            {
                line["ORDNUMBER"] = Fields.FieldByName("ORDNUMBER").Value;
                stored.Add(line);
            }
            lines.Clear();
            Save("OE0500", stored);
        }

        private void ComputeLineTotal()
        {
            decimal Number(string name) => (decimal?)Fields.FieldByName(name).Value ?? 0m;
            Fields.FieldByName("DISORDMISC").Value = Number("QTYORDERED") * Number("UNITPRICE") * (100 - Number("DISCPER")) / 100;
        }

        private Dictionary<string, object> Record()
        {
            return Fields.All.ToDictionary(f => f.Name, f => f.Value);
        }

        internal List<Dictionary<string, object>> Load(string id)
        {
            var path = Path.Combine(companyFolder, id + ".json");
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(File.ReadAllText(path))
                : new List<Dictionary<string, object>>();
        }

        private void Save(string id, List<Dictionary<string, object>> records)
        {
            File.WriteAllText(Path.Combine(companyFolder, id + ".json"), JsonConvert.SerializeObject(records, Formatting.Indented));
        }
    }

    public class ViewFields
    {
        internal readonly List<ViewField> All;

        internal ViewFields(View view, (ViewFieldType type, string names)[] schema)
        {
            All = schema.SelectMany(s => s.names.Split(' ').Select(name => new ViewField(view, name, s.type))).ToList();
        }

        /// <summary>
        /// Null for a field the view does not have.
        /// </summary>
        public ViewField FieldByName(string name)
        {
            return All.FirstOrDefault(f => f.Name == name);
        }
    }

    public class ViewField
    {
        private readonly View view;

        internal ViewField(View view, string name, ViewFieldType type)
        {
            this.view = view;
            Name = name;
            Type = type;
        }

        internal string Name { get; }

        public ViewFieldType Type { get; }

        public object Value { get; internal set; }

        /// <summary>
        /// Converts the value to the field's type, and throws where it can't. With verify, a
        /// customer must exist and an order number must not be stored yet.
        /// </summary>
        public void SetValue(object value, bool verify)
        {
            view.LastReturnCode = 1024;
            var converted = Convert(value);
            if (verify && Name == "CUSTOMER" && !view.Load("AR0024").Any(r => $"{r["IDCUST"]}" == (string)converted))
                throw new Exception($"Customer {converted} does not exist");
            if (verify && Name == "ORDNUMBER" && view.Load("OE0520").Any(r => $"{r["ORDNUMBER"]}" == (string)converted))
            {
                view.LastReturnCode = 1023;
                throw new Exception($"Order number {converted} already exists");
            }
            Value = converted;
            view.LastReturnCode = 0;
        }

        public void SetToMin()
        {
            Value = null;
        }

        internal object Convert(object value)
        {
            if (value == null)
                return null;
            switch (Type)
            {
                case ViewFieldType.Date: return System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                case ViewFieldType.Decimal: return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                case ViewFieldType.Int: return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
                default: return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
