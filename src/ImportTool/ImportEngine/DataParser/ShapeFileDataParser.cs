/*
 * Converts between an ESRI shapefile and a DataSet, reprojecting geometries on read when needed.
 * ParseData reads the shapefile's .prj text. If that text differs from the destination projection
 * given to the constructor, it opens a PrjProjection converter that is used for every geometry as
 * it is turned into WKT in a trailing "geometry" column. SaveData rebuilds a feature collection
 * from each table, tags it with the destination projection and writes the first one back through
 * the repository.
 */
using System.Data;
using System.IO;
using LANNOLOR.MapSuite.Core;
using LANNOLOR.Services;
using LANNOLOR.Services.Provider.GeoAPI;
using LANNOLOR.Services.Provider.ThinkGeoExtension;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser
{
    public class ShapeFileDataParser : IEngineDataParser
    {
        private readonly string _shapeFilePath;
        /// <summary>
        /// Projection text, as found in a .prj file, that read geometries are converted into and
        /// that is stored as metadata on save.
        /// </summary>
        private readonly string _destProj;
        public ShapeFileDataParser(string shapeFilePath, string destinationProj)
        {
            _shapeFilePath = shapeFilePath;
            _destProj = destinationProj;
        }

        #region Implementation of IEngineDataParser

        public DataSet ParseData()
        {
            if (!File.Exists(_shapeFilePath))
            {
                // A missing file returns null rather than throwing.
                return null;
            }
            var ds = new DataSet();

            var shapefileRepository = new ShapefileRepository(_shapeFilePath);
            var prjFile = Path.ChangeExtension(_shapeFilePath, "prj");
            // Without a .prj file the source projection is unknown, so no converter is built.
            var orgProj = File.Exists(prjFile) ? File.ReadAllText(prjFile) : string.Empty;
            PrjProjection converter = null;
            // A converter is built only when both projections are non-empty and differ ignoring
            // case; otherwise it stays null when passed to GetWKTFromServiceGeometry below.
            if(!string.IsNullOrWhiteSpace(orgProj) && !string.IsNullOrEmpty(_destProj) && !orgProj.Equals(_destProj, System.StringComparison.OrdinalIgnoreCase))
            {
                converter = new PrjProjection(orgProj, _destProj);
                converter.Open();
            }

            var entities = shapefileRepository.GetAll();
            foreach (var entity in entities)
            {
                var dataTable = new DataTable(entity.Name);
                foreach (var attribute in entity.Attributes)
                {
                    var dc = new DataColumn(attribute.Name, attribute.DataType);
                    dataTable.Columns.Add(dc);
                }

                var geometryColumn = new DataColumn("geometry", typeof(string));
                dataTable.Columns.Add(geometryColumn);

                foreach (var feature in entity.Features)
                {
                    var dataRow = dataTable.NewRow();
                    // Skips the last column, the geometry column, which is added after the
                    // attributes; any attribute a feature lacks stays DBNull.
                    for (var i = 0; i < dataTable.Columns.Count - 1; i++)
                    {
                        var colName = dataTable.Columns[i].ColumnName;
                        if (feature.AttributeValues.ContainsKey(colName))
                        {
                            dataRow[colName] = feature.AttributeValues[colName];
                        }
                    }
                    dataRow["geometry"] = ImportGeoApi.GetWKTFromServiceGeometry(converter, feature.Geometry);
                    dataTable.Rows.Add(dataRow);
                }
                ds.Tables.Add(dataTable);
            }
            return ds;
        }

        public void SaveData(DataSet ds)
        {
            if (!FunctionHelper.IsPathValid(_shapeFilePath)) return;
            var repo = new ShapefileRepository(_shapeFilePath);
            // The collection name comes from the file name, so "pipes.shp" gives "pipes", and
            // every table's collection shares it.
            string fcName = Path.GetFileNameWithoutExtension(_shapeFilePath);
            var fcs = new System.Collections.Generic.List<LANNOLOR.Services.GIS.FeatureCollection<string>>();
            foreach (DataTable dataTable in ds.Tables)
            {
                var fc = new LANNOLOR.Services.GIS.FeatureCollection<string>(fcName, fcName);
                // Records the destination projection on the collection that is written.
                fc.Metadata["Projection"] = _destProj;
                foreach (DataColumn dColumn in dataTable.Columns)
                {
                    if (LANNOLOR.Amelia.Tools.ImportUI.Data.ConstField.IsGeometryField(dColumn))
                    {
                        continue;
                    }
                    // Every attribute gets a length of 50 regardless of its type.
                    fc.Attributes.Add(new LANNOLOR.Services.GIS.Attribute(dColumn.ColumnName, dColumn.DataType, 50));
                }
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    // Geometry is rebuilt from the row through ConstField, which also decides
                    // which columns count as geometry and are skipped below.
                    var geometry = LANNOLOR.Amelia.Tools.ImportUI.Data.ConstField.GetServiceGeometry(dataRow);
                    var f = new LANNOLOR.Services.GIS.Feature(geometry);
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
                fcs.Add(fc);
            }
            // Only fcs[0], built from the first table, is passed to Update; an empty DataSet
            // writes nothing.
            if (fcs.Count > 0)
            {
                repo.Update(fcs[0]);
            }
        }
        #endregion
    }
}
