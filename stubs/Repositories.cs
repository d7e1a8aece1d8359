// Stand-ins for the maker's file repositories, which are not here. Shapefiles are read and written
// through NetTopologySuite.IO.Esri.Shapefile. No package reads Esri file geodatabases or DWG
// drawings, so GeoDatabaseRepository keeps one shapefile per feature class in the .gdb folder and
// CadRepository reads ASCII DXF text (POINT, LINE, LWPOLYLINE; one collection per layer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using GeometryConverter = LANNOLOR.Services.Provider.GeoAPI.Geometry;
using NG = NetTopologySuite.Geometries;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    /// <summary>
    /// Reads and writes one shapefile as one feature collection named after the file.
    /// </summary>
    public class ShapefileRepository
    {
        private readonly string _path;

        public ShapefileRepository(string path)
        {
            _path = path;
        }

        public IEnumerable<FeatureCollection<string>> GetAll()
        {
            var name = Path.GetFileNameWithoutExtension(_path);
            var collection = new FeatureCollection<string>(name, name);
            using (var reader = Shapefile.OpenRead(_path))
            {
                foreach (var field in reader.Fields)
                    collection.Attributes.Add(new LANNOLOR.Services.GIS.Attribute(field.Name, _Type(field), field.Length));
                while (reader.Read(out var deleted))
                {
                    if (deleted)
                        continue;
                    var feature = new Feature(GeometryConverter.FromNts(_Single(reader.Geometry)));
                    foreach (var field in reader.Fields)
                        feature.AttributeValues[field.Name] = field.Value ?? DBNull.Value;
                    collection.Features.Add(feature);
                }
            }
            return new List<FeatureCollection<string>> { collection };
        }

        /// <summary>
        /// Writes the collection as the shapefile, with Metadata["Projection"] as its .prj.
        /// </summary>
        public void Update(FeatureCollection<string> collection)
        {
            var geometries = collection.Features.Select(f => GeometryConverter.ToNts(f.Geometry)).ToList();
            var fields = collection.Attributes.Select(a => _Field(a)).ToArray();
            var options = new ShapefileWriterOptions(_ShapeType(geometries.FirstOrDefault()), fields);
            if (collection.Metadata.TryGetValue("Projection", out var projection) && !string.IsNullOrEmpty(projection as string))
                options.Projection = (string)projection;
            using (var writer = Shapefile.OpenWrite(_path, options))
            {
                for (var i = 0; i < geometries.Count; i++)
                {
                    writer.Geometry = geometries[i];
                    for (var j = 0; j < fields.Length; j++)
                    {
                        var field = fields[j];
                        var value = collection.Features[i].AttributeValues.TryGetValue(collection.Attributes[j].Name, out var v) && v != DBNull.Value ? v : null;
                        field.Value = value == null || field is DbfCharacterField ? value?.ToString() : Convert.ChangeType(value, _Type(field), CultureInfo.InvariantCulture);
                    }
                    writer.Write();
                }
            }
        }

        /// <summary>
        /// Shapefiles keep every line and polygon as a multi geometry; one part is given as itself.
        /// </summary>
        private static NG.Geometry _Single(NG.Geometry geometry)
        {
            return (geometry is NG.MultiLineString || geometry is NG.MultiPolygon) && geometry.NumGeometries == 1 ? geometry.GetGeometryN(0) : geometry;
        }

        private static Type _Type(DbfField field)
        {
            switch (field)
            {
                case DbfNumericInt32Field _: return typeof(int);
                case DbfNumericInt64Field _: return typeof(long);
                case DbfNumericDoubleField _:
                case DbfFloatField _:
                case DbfNumericDecimalField _: return typeof(double);
                case DbfDateField _: return typeof(DateTime);
                case DbfLogicalField _: return typeof(bool);
                default: return typeof(string);
            }
        }

        /// <summary>
        /// A dBASE field name holds at most ten characters, so a longer name is stored as its first ten.
        /// </summary>
        private static DbfField _Field(LANNOLOR.Services.GIS.Attribute attribute)
        {
            var type = attribute.DataType;
            var name = attribute.Name.Length > 10 ? attribute.Name.Substring(0, 10) : attribute.Name;
            if (type == typeof(int) || type == typeof(short))
                return new DbfNumericInt32Field(name);
            if (type == typeof(long))
                return new DbfNumericInt64Field(name);
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                return new DbfNumericDoubleField(name);
            if (type == typeof(DateTime))
                return new DbfDateField(name);
            if (type == typeof(bool))
                return new DbfLogicalField(name);
            return new DbfCharacterField(name, System.Math.Max(1, System.Math.Min(254, attribute.Length)));
        }

        private static ShapeType _ShapeType(NG.Geometry geometry)
        {
            switch (geometry)
            {
                case NG.Point _: return ShapeType.Point;
                case NG.MultiPoint _: return ShapeType.MultiPoint;
                case NG.Polygon _:
                case NG.MultiPolygon _: return ShapeType.Polygon;
                default: return ShapeType.PolyLine;
            }
        }
    }

    /// <summary>
    /// A geodatabase folder holding one shapefile per feature class.
    /// </summary>
    public class GeoDatabaseRepository
    {
        private readonly string _path;

        public GeoDatabaseRepository(string path)
        {
            _path = path;
        }

        /// <summary>
        /// One entity for the folder; its table names carry a leading backslash.
        /// </summary>
        public IEnumerable<GeodatabaseEntity> GetAll()
        {
            var entity = new GeodatabaseEntity(_path);
            foreach (var file in Directory.GetFiles(_path, "*.shp").OrderBy(f => f, StringComparer.Ordinal))
            {
                entity.TableNames.Add("\\" + Path.GetFileNameWithoutExtension(file));
                entity.FeatureCollections.AddRange(new ShapefileRepository(file).GetAll());
            }
            return new List<GeodatabaseEntity> { entity };
        }

        public void Update(GeodatabaseEntity entity)
        {
            Directory.CreateDirectory(_path);
            for (var i = 0; i < entity.FeatureCollections.Count; i++)
                new ShapefileRepository(Path.Combine(_path, entity.TableNames[i].TrimStart('\\') + ".shp")).Update(entity.FeatureCollections[i]);
        }
    }

    /// <summary>
    /// Reads the POINT, LINE and LWPOLYLINE entities of an ASCII DXF drawing, one collection per layer.
    /// </summary>
    public class CadRepository
    {
        private readonly string _path;

        public CadRepository(string path)
        {
            _path = path;
        }

        public IEnumerable<FeatureCollection<string>> GetAll()
        {
            var lines = File.ReadAllLines(_path);
            var layers = new Dictionary<string, FeatureCollection<string>>();
            var inEntities = false;
            for (var i = 0; i + 1 < lines.Length; i += 2)
            {
                var code = lines[i].Trim();
                var value = lines[i + 1].Trim();
                if (code == "2" && value == "ENTITIES")
                    inEntities = true;
                if (!inEntities || code != "0" || (value != "POINT" && value != "LINE" && value != "LWPOLYLINE"))
                    continue;
                var groups = new List<(string Code, string Value)>();
                for (var j = i + 2; j + 1 < lines.Length && lines[j].Trim() != "0"; j += 2)
                    groups.Add((lines[j].Trim(), lines[j + 1].Trim()));
                var layer = groups.Where(g => g.Code == "8").Select(g => g.Value).FirstOrDefault() ?? "0";
                if (!layers.TryGetValue(layer, out var collection))
                {
                    collection = new FeatureCollection<string>(layer, layer);
                    collection.Attributes.Add(new LANNOLOR.Services.GIS.Attribute("EntityType", typeof(string), 16));
                    layers.Add(layer, collection);
                }
                var feature = new Feature(_Geometry(value, groups));
                feature.AttributeValues["EntityType"] = value;
                collection.Features.Add(feature);
            }
            return layers.Values.ToList();
        }

        private static IGeometry _Geometry(string entity, List<(string Code, string Value)> groups)
        {
            double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
            var xs = groups.Where(g => g.Code == "10" || g.Code == "11").Select(g => Number(g.Value)).ToList();
            var ys = groups.Where(g => g.Code == "20" || g.Code == "21").Select(g => Number(g.Value)).ToList();
            var positions = xs.Zip(ys, (x, y) => new Position(x, y)).ToList();
            if (entity == "POINT")
                return new Point(positions[0]);
            var closed = entity == "LWPOLYLINE" && groups.Any(g => g.Code == "70" && (int.Parse(g.Value) & 1) == 1);
            if (closed)
            {
                var polygon = new Polygon();
                positions.Add(positions[0]);
                polygon.Coordinates.Add(positions);
                return polygon;
            }
            var line = new LineString();
            line.Coordinates.AddRange(positions);
            return line;
        }
    }
}
