/*
 * Converts between a geodatabase folder and an ADO.NET DataSet, with one DataTable per feature
 * collection. ParseData reads every feature collection of the first entity the repository returns.
 * It copies each attribute into a column of the same name and appends a "geometry" column that
 * holds WKT text. SaveData goes the other way: it rebuilds feature collections from the tables and
 * hands them to the repository in a single update. On save, geometry columns are recognised
 * through ConstField, so a table produced by ParseData can be saved back.
 */
using System.Data;
using System.IO;
using System.Linq;
using LANNOLOR.Services;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.GeoAPI;
using LANNOLOR.Services.Provider.ThinkGeoExtension;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser
{
    public class GeoDatabaseDataParser : IEngineDataParser
    {
        /// <summary>
        /// Path of the geodatabase; ParseData checks it as a directory, not as a file.
        /// </summary>
        private string _gdbFilePath;

        public GeoDatabaseDataParser(string gdbFilePath)
        {
            _gdbFilePath = gdbFilePath;
        }

        #region Implementation of IEngineDataParser

        public DataSet ParseData()
        {
            // A missing folder returns null rather than throwing, so callers must check the
            // result.
            if (!Directory.Exists(_gdbFilePath))
            {
                return null;
            }
            try
            {
                var ds = new DataSet();

                var gdbRepository = new GeoDatabaseRepository(_gdbFilePath);
                var entities = gdbRepository.GetAll();
               
                // Only the first entity is read; First throws on an empty result, and the catch
                // below rethrows that.
                var gdb= entities.First();
                // TableNames and FeatureCollections are read with the same index, so the two lists
                // are expected to line up entry for entry.
                for (var i = 0; i < gdb.FeatureCollections.Count; i++)
                {
                    // Leading backslashes are stripped, so "\Manholes" becomes the table
                    // "Manholes".
                    var table = new DataTable(gdb.TableNames[i].TrimStart('\\'));
                    var fc = gdb.FeatureCollections[i];
                    foreach (var att in fc.Attributes)
                    {
                        table.Columns.Add(new DataColumn(att.Name, att.DataType));
                    }
                    var geometryColumn = new DataColumn("geometry", typeof(string));
                    table.Columns.Add(geometryColumn);

                    foreach (var feature in fc.Features)
                    {
                        var dataRow = table.NewRow();
                        // Stops one short of the end to skip the geometry column, which is always
                        // added last; any attribute missing from a feature leaves its cell as
                        // DBNull.
                        for (var j = 0; j < table.Columns.Count - 1; j++)
                        {
                            var colName = table.Columns[j].ColumnName;
                            if (feature.AttributeValues.ContainsKey(colName))
                            {
                                dataRow[colName] = feature.AttributeValues[colName];
                            }
                        }
                        var geometry = Geometry.ToGeoAPIGeometry(feature.Geometry);
                        dataRow["geometry"] = geometry.AsText();
                        table.Rows.Add(dataRow);
                    }
                    ds.Tables.Add(table);
                }

                return ds;
            }
            catch (System.Exception ex)
            {
                // Errors raised through reflection arrive wrapped with this fixed message, so the
                // inner exception is rethrown to show the caller the underlying error.
                if (ex.Message == "Exception has been thrown by the target of an invocation." && ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                throw;
            }
        }

        public void SaveData(DataSet ds)
        {
            // An invalid path returns silently without writing anything.
            if (!FunctionHelper.IsPathValid(_gdbFilePath)) return;
            var repo = new GeoDatabaseRepository(_gdbFilePath);

            var gdb = new GeodatabaseEntity(_gdbFilePath);

            foreach (DataTable dataTable in ds.Tables)
            {
                gdb.TableNames.Add(dataTable.TableName);
                var fc = new FeatureCollection<string>(dataTable.TableName, dataTable.TableName);
                foreach (DataColumn dColumn in dataTable.Columns)
                {
                    if (LANNOLOR.Amelia.Tools.ImportUI.Data.ConstField.IsGeometryField(dColumn))
                    {
                        continue;
                    }
                    // Every attribute is declared with a length of 50, whatever its type.
                    fc.Attributes.Add(new Attribute(dColumn.ColumnName, dColumn.DataType, 50));
                }
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    var geometry = LANNOLOR.Amelia.Tools.ImportUI.Data.ConstField.GetServiceGeometry(dataRow);
                    var f = new Feature(geometry);
                    foreach (DataColumn dColumn in dataTable.Columns)
                    {
                        if (LANNOLOR.Amelia.Tools.ImportUI.Data.ConstField.IsGeometryField(dColumn))
                        {
                            continue;
                        }
                        f.AttributeValues.Add(dColumn.ColumnName, dataRow[dColumn]);
                    }
                    fc.Features.Add(f);
                }

                gdb.FeatureCollections.Add(fc);
            }

            // The repository is updated only when the DataSet held at least one table.
            if (gdb.FeatureCollections.Count > 0)
            {
                repo.Update(gdb);
            }
        }
        #endregion
    }
}
