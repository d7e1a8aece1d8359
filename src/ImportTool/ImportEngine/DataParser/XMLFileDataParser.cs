/*
 * Reads and writes a feature file through IsybauRepository, guided by a .pfs configuration file,
 * and exposes its content as a DataSet. ParseData turns each feature collection into a DataTable
 * whose columns are the collection's attributes plus a trailing "geometry" column holding WKT
 * text, and it converts attribute values to the column types. SaveData goes the other way, with
 * ConstField separating geometry columns from attributes. Both methods prefer a .pfs file next to
 * the data file over the default configuration path and store that choice in _cfgPath, so it
 * persists for later calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using LANNOLOR.Amelia.Tools.ImportUI.Data;
using LANNOLOR.DHIfl;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.AmeliaXML;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser
{
    public class XMLFileDataParser : IEngineDataParser
    {

        private string _filePath;
        /// <summary>
        /// Starts as a fixed default under the installation root and is replaced by a sibling .pfs
        /// file once ParseData or SaveData finds one.
        /// </summary>
        private string _cfgPath;


        public XMLFileDataParser(string xmlFilePath)
        {
            _filePath = xmlFilePath;
            // We can set this from UI, here we just hard code it.  MIKE ZERO/Templates/MIKE URBAN/IsybauConfig.pfs
            _cfgPath = Path.Combine(LANNOLORConfigFiles.GetInstallationRoot(), "MIKE Zero", "Templates", "MIKE URBAN", "IsybauConfig.pfs");
        }

        public System.Data.DataSet ParseData()
        {
            if (!File.Exists(this._filePath))
            {
                // A missing source file throws here instead of returning null.
                throw new Exception(string.Format(Properties.Resources.DataParser_SourceFile_Empty));
            }
            // Either the default config or a sibling .pfs override must exist.
            if (!File.Exists(this._cfgPath) && !File.Exists(Path.ChangeExtension(this._filePath, "pfs")))
            {
                throw new Exception(string.Format(Properties.Resources.DataParser_ConfigFile_Cannot_Found, this._cfgPath));
            }
            var dataSet = new DataSet();
            try
            {
                // The xml file have dependency "IsybauConfig.pfs"
                string pfsFile = Path.ChangeExtension(this._filePath, "pfs");
                if (File.Exists(pfsFile))
                {
                    // A file with the same name and a .pfs extension overrides the default; e.g.
                    // data.xml uses data.pfs when it exists.
                    this._cfgPath = pfsFile;
                }

                // Get config
                IsybauConfiguration config = new IsybauConfiguration(this._cfgPath);
                // The configuration must load first because ReadIsybauFile takes it as input.
                if (!config.ReadConfigFile())
                {
                    throw new Exception("Reading pfs config file error.");
                }
                // Get the ISYBAU repository from the source xml file
                IsybauRepository repository = new IsybauRepository(this._filePath);
                if (!repository.ReadIsybauFile(config))
                {
                    throw new Exception("Reading XML ISYBAU file error.");
                }

                var collection = repository.GetAll();
                // Set it as a simple data set, no other logic inside now
                foreach (FeatureCollection<string> fc in collection)
                {
                    // Set table name
                    DataTable dt = new DataTable(fc.Name);
                    foreach (var attr in fc.Attributes)
                    {
                        // Set data table columns
                        DataColumn dc = new DataColumn(attr.Name, attr.DataType);
                        dt.Columns.Add(dc);
                    }
                    // Geometry is added last so the row loop below can treat every earlier column
                    // as an attribute.
                    DataColumn dcGeometry = new DataColumn("geometry", typeof(string)); // all the geomtry are string.
                    dt.Columns.Add(dcGeometry);
                    foreach (var feature in fc.Features)
                    {
                        // Create row
                        DataRow newDr = dt.NewRow();
                        // Set data row columns
                        for (int i = 0; i < dt.Columns.Count-1; i++)
                        {
                            // The loop stops one short of the column count to skip the trailing
                            // geometry column; attributes a feature lacks are left unset and stay
                            // DBNull.
                            DataColumn dc = dt.Columns[i];
                            string columnName = dc.ColumnName;
                            if (feature.AttributeValues.ContainsKey(columnName))
                            {
                                newDr[columnName] = _ConvertDataRowItemData(dc.DataType, feature.AttributeValues[columnName]);
                            }
                        }
                        // Geometry is converted to WKT text, with null passed as the first
                        // argument.
                        newDr["geometry"] = ImportGeoApi.GetWKTFromServiceGeometry(null, feature.Geometry);
                        dt.Rows.Add(newDr);
                    }
                    dataSet.Tables.Add(dt);
                }

            }
            catch (Exception exc)
            {
                // Same rewrap as the spreadsheet parser: only messages containing "Expected type"
                // are replaced, and all other exceptions are rethrown as they are.
                if (exc.Message.Contains("Expected type"))
                    throw new Exception("User should keep all the data in one column having same data type with the first data row.");
                else
                    throw;
            }

            return dataSet;
        }

        /// <summary>
        /// Parses the string form of a raw value into the column type. Null, DBNull and empty
        /// strings become DBNull. Double, int and bool columns get the parsed value when parsing
        /// succeeds. Any other case returns the original string; e.g. for a double column, "2.5"
        /// gives 2.5 but "n/a" comes back as the string "n/a".
        /// </summary>
        private object _ConvertDataRowItemData(Type type, object obj)
        {
            if (obj == null || obj == DBNull.Value)
                return DBNull.Value;
            string value = obj.ToString();
            object defaultValue = value;
            if (string.IsNullOrEmpty(value))
                defaultValue = DBNull.Value;
            else
            {
                if (type == typeof(double))
                {
                    double parsedValue;
                    if (double.TryParse(value, out parsedValue))
                    {
                        defaultValue = parsedValue;
                    }
                }
                else if (type == typeof(int))
                {
                    int parsedValue;
                    if (int.TryParse(value, out parsedValue))
                    {
                        defaultValue = parsedValue;
                    }
                }
                else if (type == typeof(bool))
                {
                    bool parsedValue;
                    if (bool.TryParse(value, out parsedValue))
                    {
                        defaultValue = parsedValue;
                    }
                }
                else
                {
                    // Only float gets special handling here; any other type, or a float that fails
                    // to parse, keeps the string.
                    float parsedValue;
                    if (type == typeof(float) && float.TryParse(value, out parsedValue))
                    {
                        defaultValue = parsedValue;
                    }
                }
            }
            return defaultValue;
        }


        /// <summary>
        /// Save Data
        /// </summary>
        /// <param name="ds"></param>
        public void SaveData(DataSet ds)
        {
            // Writing is skipped without error when the path fails validation.
            if (FunctionHelper.IsPathValid(_filePath))
            {
                // The xml file have dependency "IsybauConfig.pfs"
                string pfsFile = Path.ChangeExtension(this._filePath, "pfs");
                if (File.Exists(pfsFile))
                {
                    // This is the same .pfs override as in ParseData, so a sibling .pfs is used
                    // for both reading and writing.
                    this._cfgPath = pfsFile;
                }
                // Get config
                IsybauConfiguration config = new IsybauConfiguration(this._cfgPath);
                if (!config.ReadConfigFile())
                {
                    throw new Exception("Reading pfs config file error.");
                }
                // Set it as a simple data set, no other logic inside now
                IsybauRepository repository = new IsybauRepository(this._filePath);
                List<FeatureCollection<string>> collections = new List<FeatureCollection<string>>();
                foreach (DataTable dt in ds.Tables)
                {
                    
                    // Set table name
                    FeatureCollection<string> fc = new FeatureCollection<string>(dt.TableName, dt.TableName);
                    foreach (DataColumn dc in dt.Columns)
                    {
                        string columnName = dc.ColumnName;
                        // Geometry columns are left out of the attributes; every other column
                        // becomes an attribute with its own type and 50 as the third argument.
                        if (!ConstField.IsGeometryField(dc))
                        {
                            fc.Attributes.Add(new LANNOLOR.Services.GIS.Attribute(columnName, dc.DataType, 50));
                        }
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        // Set data row columns
                        IGeometry geom = ConstField.GetServiceGeometry(dr);
                        Feature feature = new Feature(geom);
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (!ConstField.IsGeometryField(dc))
                                feature.AttributeValues.Add(dc.ColumnName, dr[dc]);
                        }
                        fc.Features.Add(feature);
                    }
                    collections.Add(fc);
                }
                // The collections are handed to the repository first and then written with the
                // configuration.
                repository.Set(collections);
                repository.WriteIsybauFile(config);
            }
        }
    }
}
