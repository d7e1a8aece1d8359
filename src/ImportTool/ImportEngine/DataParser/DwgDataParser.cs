/*
 * Reads a CAD file into a DataSet with one table per feature class from the repository. Each
 * table's columns come from the class attributes, followed by a trailing string column named
 * "geometry" that holds each feature's geometry as WKT, and each feature becomes one row. A
 * missing file returns null instead of a DataSet.
 */
using System.IO;
using System.Data;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.ThinkGeoExtension;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser
{
    public class DwgDataParser : IEngineDataParser
    {
        private string _filePath;
        public DwgDataParser(string filePath)
        {
            _filePath = filePath;
        }

        public DataSet ParseData()
        {
            if (!File.Exists(_filePath))
                return null;

            var ds = new DataSet();
            var repo = new CadRepository(_filePath);
            foreach (var fc in repo.GetAll())
            {
                DataTable dt = new DataTable(fc.Name);

                foreach (var attr in fc.Attributes)
                {
                    var col = new DataColumn(attr.Name, attr.DataType);
                    dt.Columns.Add(col);
                }
                var geometryCol = new DataColumn("geometry", typeof(string));
                dt.Columns.Add(geometryCol);

                foreach (var f in fc.Features)
                {
                    var row = dt.NewRow();
                    // The loop stops before the last column, which is the geometry column.
                    // Attributes that a feature lacks are left as DBNull in its row.
                    for (int i = 0; i < dt.Columns.Count - 1; i++)
                    {
                        var fName = dt.Columns[i].ColumnName;
                        if (f.AttributeValues.ContainsKey(fName))
                            row[fName] = f.AttributeValues[fName];
                    }
                    // The geometry is converted to WKT with null as the first argument.
                    row["geometry"] = ImportGeoApi.GetWKTFromServiceGeometry(null, f.Geometry);
                    dt.Rows.Add(row);
                }
                ds.Tables.Add(dt);
            }
            return ds;
        }

        public void SaveData(DataSet ds)
        {
        }
    }
}
