// Stand-ins for the maker's spreadsheet, ODBC and XML exchange providers, which are not here.
// Workbooks are read and written through ClosedXML, .sqlite databases through Microsoft.Data.Sqlite;
// an .mdb needs the Access engine, which nothing here has. The XML exchange layout comes from a pfs
// configuration and is read and written with System.Xml.Linq.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ClosedXML.Excel;
using LANNOLOR.Services.GIS;
using Microsoft.Data.Sqlite;
using GeometryConverter = LANNOLOR.Services.Provider.GeoAPI.Geometry;

namespace LANNOLOR.Services.Spreadsheets
{
    using LANNOLOR.Services.Provider.OpenXML;

    /// <summary>
    /// A workbook: Data[i] holds the cells of sheet Metadata["SheetNames"][i], header row first.
    /// </summary>
    public class Spreadsheet<TId>
    {
        public Spreadsheet(TId id, string name, object source)
        {
            Id = id;
            Name = name;
        }

        public TId Id { get; }

        public string Name { get; }

        public Dictionary<string, object> Metadata { get; } = new Dictionary<string, object>();

        public List<object[,]> Data { get; } = new List<object[,]>();
    }

    public class SpreadsheetService<TId>
    {
        private readonly SpreadsheetRepository _repository;

        public SpreadsheetService(SpreadsheetRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The used range of the sheet, from its first used row and column; empty cells are null.
        /// </summary>
        public object[,] GetUsedRange(string fileName, string sheetName)
        {
            using (var workbook = new XLWorkbook(Path.Combine(_repository.Directory, fileName)))
            {
                return SpreadsheetRepository.ReadRange(workbook.Worksheet(sheetName));
            }
        }
    }
}

namespace LANNOLOR.Services.Provider.OpenXML
{
    using LANNOLOR.Services.Spreadsheets;

    /// <summary>
    /// The workbooks of a folder.
    /// </summary>
    public class SpreadsheetRepository
    {
        public SpreadsheetRepository(string directory)
        {
            Directory = directory;
        }

        public string Directory { get; }

        public IEnumerable<Spreadsheet<string>> Get(string fileName)
        {
            using (var workbook = new XLWorkbook(Path.Combine(Directory, fileName)))
            {
                var spreadsheet = new Spreadsheet<string>(fileName, fileName, null);
                spreadsheet.Metadata["SheetNames"] = workbook.Worksheets.Select(w => w.Name).ToList();
                return new List<Spreadsheet<string>> { spreadsheet };
            }
        }

        /// <summary>
        /// Writes Data[i] to sheet SheetNames[i] of the workbook named by the spreadsheet's id.
        /// </summary>
        public void Update(Spreadsheet<string> spreadsheet)
        {
            var names = ((IEnumerable<string>)spreadsheet.Metadata["SheetNames"]).ToList();
            using (var workbook = new XLWorkbook())
            {
                for (var i = 0; i < spreadsheet.Data.Count; i++)
                    WriteRange(workbook.Worksheets.Add(names[i]), spreadsheet.Data[i]);
                workbook.SaveAs(Path.Combine(Directory, spreadsheet.Id));
            }
        }

        internal static object[,] ReadRange(IXLWorksheet sheet)
        {
            var range = sheet.RangeUsed();
            if (range == null)
                return new object[0, 0];
            var cells = new object[range.RowCount(), range.ColumnCount()];
            for (var r = 0; r < cells.GetLength(0); r++)
            {
                for (var c = 0; c < cells.GetLength(1); c++)
                {
                    var value = range.Cell(r + 1, c + 1).Value;
                    cells[r, c] = value.IsBlank ? null : value.IsNumber ? value.GetNumber() : value.IsBoolean ? value.GetBoolean()
                        : value.IsDateTime ? value.GetDateTime() : (object)value.ToString(CultureInfo.InvariantCulture);
                }
            }
            return cells;
        }

        internal static void WriteRange(IXLWorksheet sheet, object[,] cells)
        {
            for (var r = 0; r < cells.GetLength(0); r++)
            {
                for (var c = 0; c < cells.GetLength(1); c++)
                {
                    var value = cells[r, c];
                    if (value != null && value != DBNull.Value)
                        sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(value, CultureInfo.InvariantCulture);
                }
            }
        }
    }
}

namespace LANNOLOR.Services.Provider.ODBC
{
    using LANNOLOR.Services.Provider.OpenXML;

    /// <summary>
    /// The pfs configuration of a database file: its TemplateFile (relative to the configuration)
    /// and the tables to read, as Table keys of a Tables section.
    /// </summary>
    public class ConfigurationRepository
    {
        private readonly string _path;

        public ConfigurationRepository(string path)
        {
            _path = path;
        }

        public string TemplateFile { get; private set; }

        public List<string> Tables { get; } = new List<string>();

        public bool ReadConfigFile()
        {
            try
            {
                var config = PfsSection.Read(_path).Sections.Single();
                TemplateFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path)), config["TemplateFile"]);
                Tables.AddRange(config.Sections.Where(s => s.Name == "Tables").SelectMany(s => s.Keys).Where(k => k.Key == "Table").Select(k => k.Value[0]));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads and writes the configured tables of a .sqlite or .xlsx file.
    /// </summary>
    public class ODBCDataRepository
    {
        private readonly string _path;

        public ODBCDataRepository(string path)
        {
            _path = path;
        }

        public DataSet ODBCDataset { get; set; }

        public bool ReadODBCFile(ConfigurationRepository config)
        {
            _CheckEngine(_path);
            ODBCDataset = new DataSet();
            if (_IsSqlite(_path))
            {
                using (var connection = _Open(_path))
                {
                    foreach (var table in config.Tables)
                    {
                        var command = connection.CreateCommand();
                        command.CommandText = $"SELECT * FROM \"{table.Replace("\"", "\"\"")}\"";
                        using (var reader = command.ExecuteReader())
                        {
                            var dt = ODBCDataset.Tables.Add(table);
                            for (var i = 0; i < reader.FieldCount; i++)
                                dt.Columns.Add(reader.GetName(i), _SqliteType(reader.GetDataTypeName(i)));
                            while (reader.Read())
                                dt.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? DBNull.Value : Convert.ChangeType(reader.GetValue(i), dt.Columns[i].DataType, CultureInfo.InvariantCulture)).ToArray());
                        }
                    }
                }
                return true;
            }
            using (var workbook = new XLWorkbook(_path))
            {
                foreach (var table in config.Tables)
                {
                    var cells = SpreadsheetRepository.ReadRange(workbook.Worksheet(table));
                    var dt = ODBCDataset.Tables.Add(table);
                    for (var c = 0; c < cells.GetLength(1); c++)
                    {
                        var values = Enumerable.Range(1, cells.GetLength(0) - 1).Select(r => cells[r, c]).Where(v => v != null).ToList();
                        dt.Columns.Add(cells[0, c].ToString(), values.Count > 0 && values.All(v => v is double) ? typeof(double) : typeof(string));
                    }
                    for (var r = 1; r < cells.GetLength(0); r++)
                        dt.Rows.Add(Enumerable.Range(0, cells.GetLength(1)).Select(c => cells[r, c] == null ? DBNull.Value : Convert.ChangeType(cells[r, c], dt.Columns[c].DataType, CultureInfo.InvariantCulture)).ToArray());
                }
            }
            return true;
        }

        /// <summary>
        /// Writes every table of ODBCDataset into the file at path (a copy of the template): a
        /// table's rows replace those of the table or sheet of that name, which is made if missing.
        /// </summary>
        public void WriteODBCFile(ConfigurationRepository config, string path)
        {
            _CheckEngine(path);
            if (_IsSqlite(path))
            {
                using (var connection = _Open(path))
                {
                    foreach (DataTable dt in ODBCDataset.Tables)
                    {
                        var name = $"\"{dt.TableName.Replace("\"", "\"\"")}\"";
                        var columns = dt.Columns.Cast<DataColumn>().Select(c => $"\"{c.ColumnName.Replace("\"", "\"\"")}\"").ToList();
                        var command = connection.CreateCommand();
                        command.CommandText = $"CREATE TABLE IF NOT EXISTS {name} ({string.Join(", ", dt.Columns.Cast<DataColumn>().Select((c, i) => columns[i] + " " + _SqliteTypeName(c.DataType)))}); DELETE FROM {name};";
                        command.ExecuteNonQuery();
                        foreach (DataRow row in dt.Rows)
                        {
                            var insert = connection.CreateCommand();
                            insert.CommandText = $"INSERT INTO {name} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
                            for (var i = 0; i < columns.Count; i++)
                                insert.Parameters.AddWithValue("@p" + i, row[i]);
                            insert.ExecuteNonQuery();
                        }
                    }
                }
                return;
            }
            // An empty template file starts a new workbook.
            using (var workbook = new FileInfo(path).Length == 0 ? new XLWorkbook() : new XLWorkbook(path))
            {
                foreach (DataTable dt in ODBCDataset.Tables)
                {
                    if (workbook.Worksheets.Contains(dt.TableName))
                        workbook.Worksheets.Delete(dt.TableName);
                    var cells = new object[dt.Rows.Count + 1, dt.Columns.Count];
                    for (var c = 0; c < dt.Columns.Count; c++)
                        cells[0, c] = dt.Columns[c].ColumnName;
                    for (var r = 0; r < dt.Rows.Count; r++)
                        for (var c = 0; c < dt.Columns.Count; c++)
                            cells[r + 1, c] = dt.Rows[r][c];
                    SpreadsheetRepository.WriteRange(workbook.Worksheets.Add(dt.TableName), cells);
                }
                workbook.SaveAs(path);
            }
        }

        private static bool _IsSqlite(string path)
        {
            return string.Equals(Path.GetExtension(path), ".sqlite", StringComparison.OrdinalIgnoreCase);
        }

        private static void _CheckEngine(string path)
        {
            if (string.Equals(Path.GetExtension(path), ".mdb", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("An .mdb database needs the Microsoft Access database engine, which is not available here.");
        }

        private static SqliteConnection _Open(string path)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        private static Type _SqliteType(string declared)
        {
            switch ((declared ?? "").ToUpperInvariant())
            {
                case "INTEGER": return typeof(long);
                case "REAL": return typeof(double);
                case "BLOB": return typeof(byte[]);
                default: return typeof(string);
            }
        }

        private static string _SqliteTypeName(Type type)
        {
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(bool))
                return "INTEGER";
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                return "REAL";
            return type == typeof(byte[]) ? "BLOB" : "TEXT";
        }
    }
}

namespace LANNOLOR.Services.Provider.AmeliaXML
{
    /// <summary>
    /// The XML exchange layout from a pfs configuration: the root element, and for each collection
    /// its record element, attribute elements with their types, and the element holding the WKT.
    /// </summary>
    public class IsybauConfiguration
    {
        private readonly string _path;

        public IsybauConfiguration(string path)
        {
            _path = path;
        }

        public string RootElement { get; private set; }

        public List<PfsSection> Collections { get; } = new List<PfsSection>();

        public bool ReadConfigFile()
        {
            try
            {
                var config = PfsSection.Read(_path).Sections.Single();
                RootElement = config["RootElement"] ?? throw new InvalidDataException("RootElement is missing.");
                Collections.AddRange(config.Sections.Where(s => s.Name == "Collection"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static Type AttributeType(string name)
        {
            switch (name)
            {
                case "double": return typeof(double);
                case "int": return typeof(int);
                case "bool": return typeof(bool);
                case "datetime": return typeof(DateTime);
                default: return typeof(string);
            }
        }
    }

    /// <summary>
    /// Reads and writes an XML exchange file in the configured layout; values travel as text.
    /// </summary>
    public class IsybauRepository
    {
        private readonly string _path;
        private List<FeatureCollection<string>> _collections = new List<FeatureCollection<string>>();

        public IsybauRepository(string path)
        {
            _path = path;
        }

        public bool ReadIsybauFile(IsybauConfiguration config)
        {
            var root = XDocument.Load(_path).Root;
            if (root == null || root.Name.LocalName != config.RootElement)
                return false;
            _collections = new List<FeatureCollection<string>>();
            foreach (var collection in config.Collections)
            {
                var fc = new FeatureCollection<string>(collection["Name"], collection["Name"]);
                var attributes = collection.Keys.Where(k => k.Key == "Attribute").ToList();
                foreach (var a in attributes)
                    fc.Attributes.Add(new LANNOLOR.Services.GIS.Attribute(a.Value[0], IsybauConfiguration.AttributeType(a.Value.ElementAtOrDefault(1)), 50));
                foreach (var record in root.Descendants(collection["RecordElement"]))
                {
                    var wkt = record.Element(collection["GeometryElement"])?.Value;
                    var feature = new Feature(string.IsNullOrEmpty(wkt) ? null : GeometryConverter.FromNts(new NetTopologySuite.IO.WKTReader().Read(wkt)));
                    foreach (var a in attributes)
                        feature.AttributeValues[a.Value[0]] = record.Element(a.Value[0])?.Value;
                    fc.Features.Add(feature);
                }
                _collections.Add(fc);
            }
            return true;
        }

        public IEnumerable<FeatureCollection<string>> GetAll()
        {
            return _collections;
        }

        public void Set(List<FeatureCollection<string>> collections)
        {
            _collections = collections;
        }

        /// <summary>
        /// Writes each collection's features as record elements; a collection the configuration
        /// does not name uses its own name as the record element.
        /// </summary>
        public void WriteIsybauFile(IsybauConfiguration config)
        {
            var root = new XElement(config.RootElement);
            foreach (var fc in _collections)
            {
                var collection = config.Collections.FirstOrDefault(c => c["Name"] == fc.Name);
                var geometryElement = collection?["GeometryElement"] ?? "Geometry";
                foreach (var feature in fc.Features)
                {
                    var record = new XElement(collection?["RecordElement"] ?? fc.Name);
                    foreach (var a in fc.Attributes)
                    {
                        var value = feature.AttributeValues.TryGetValue(a.Name, out var v) ? v : null;
                        record.Add(new XElement(a.Name, value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture)));
                    }
                    if (feature.Geometry != null)
                        record.Add(new XElement(geometryElement, GeometryConverter.ToNts(feature.Geometry).AsText()));
                    root.Add(record);
                }
            }
            new XDocument(root).Save(_path);
        }
    }
}
