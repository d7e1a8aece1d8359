// Stand-ins for the maker's file repositories (filled by the file-format issues).
using System;
using System.Collections.Generic;
using System.Data;
using LANNOLOR.Services.GIS;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    public class ShapefileRepository
    {
        public ShapefileRepository(string path) { }
        public IEnumerable<FeatureCollection<string>> GetAll() => throw new NotImplementedException();
        public void Update(FeatureCollection<string> collection) => throw new NotImplementedException();
    }

    public class GeoDatabaseRepository
    {
        public GeoDatabaseRepository(string path) { }
        public IEnumerable<GeodatabaseEntity> GetAll() => throw new NotImplementedException();
        public void Update(GeodatabaseEntity entity) => throw new NotImplementedException();
    }

    public class CadRepository
    {
        public CadRepository(string path) { }
        public IEnumerable<FeatureCollection<string>> GetAll() => throw new NotImplementedException();
    }
}

namespace LANNOLOR.Services.Spreadsheets
{
    public class Spreadsheet<TId>
    {
        public Spreadsheet(TId id, string name, object source) { }
        public Dictionary<string, object> Metadata { get; } = new Dictionary<string, object>();
        public List<object[,]> Data { get; } = new List<object[,]>();
    }

    public class SpreadsheetService<TId>
    {
        public SpreadsheetService(LANNOLOR.Services.Provider.OpenXML.SpreadsheetRepository repository) { }
        public object[,] GetUsedRange(string fileName, string sheetName) => throw new NotImplementedException();
    }
}

namespace LANNOLOR.Services.Provider.OpenXML
{
    using LANNOLOR.Services.Spreadsheets;

    public class SpreadsheetRepository
    {
        public SpreadsheetRepository(string directory) { }
        public IEnumerable<Spreadsheet<string>> Get(string fileName) => throw new NotImplementedException();
        public void Update(Spreadsheet<string> spreadsheet) => throw new NotImplementedException();
    }
}

namespace LANNOLOR.Services.Provider.ODBC
{
    public class ConfigurationRepository
    {
        public ConfigurationRepository(string path) { }
        public string TemplateFile => throw new NotImplementedException();
        public bool ReadConfigFile() => throw new NotImplementedException();
    }

    public class ODBCDataRepository
    {
        public ODBCDataRepository(string path) { }
        public DataSet ODBCDataset { get; set; }
        public bool ReadODBCFile(ConfigurationRepository config) => throw new NotImplementedException();
        public void WriteODBCFile(ConfigurationRepository config, string path) => throw new NotImplementedException();
    }
}

namespace LANNOLOR.Services.Provider.AmeliaXML
{
    public class IsybauConfiguration
    {
        public IsybauConfiguration(string path) { }
        public bool ReadConfigFile() => throw new NotImplementedException();
    }

    public class IsybauRepository
    {
        public IsybauRepository(string path) { }
        public bool ReadIsybauFile(IsybauConfiguration config) => throw new NotImplementedException();
        public IEnumerable<FeatureCollection<string>> GetAll() => throw new NotImplementedException();
        public void Set(List<FeatureCollection<string>> collections) => throw new NotImplementedException();
        public void WriteIsybauFile(IsybauConfiguration config) => throw new NotImplementedException();
    }
}
