/*
 * Builds shapefiles, geodatabase folders and DXF drawings in a per-test temporary folder and
 * checks that the file parsers read back what was written. Attributes, Set and Rows are shared
 * helpers. Attributes makes a typed table with one geometry WKT per row. Set wraps tables into the
 * DataSet that SaveData takes and ParseData returns. Rows flattens a table into value arrays, so
 * two tables compare by content alone; the office tests import these helpers statically.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser;
using ProjNet.CoordinateSystems;
using Xunit;

namespace ImportEngine.Tests
{
    /// <summary>
    /// Shapefiles, geodatabase folders and drawings, made at run time.
    /// </summary>
    public class GisFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// Dispose removes it recursively, together with everything the parsers wrote.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Row i, counting from 1, gets Name "n"+i, GroundLevel i × 1.5, Count i and Built set to
        /// January i of 2020, so row 2 is "n2", 3.0, 2, 2020-01-02. More than 31 rows would throw,
        /// because the day must exist in January.
        /// </summary>
        internal static DataTable Attributes(string name, params (string wkt, double x, double y)[] rows)
        {
            var dt = new DataTable(name);
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("GroundLevel", typeof(double));
            dt.Columns.Add("Count", typeof(int));
            dt.Columns.Add("Built", typeof(DateTime));
            dt.Columns.Add("geometry", typeof(string));
            var i = 0;
            foreach (var row in rows)
            {
                i++;
                dt.Rows.Add("n" + i, i * 1.5, i, new DateTime(2020, 1, i), row.wkt);
            }
            return dt;
        }

        internal static DataSet Set(params DataTable[] tables)
        {
            var ds = new DataSet();
            foreach (var t in tables)
                ds.Tables.Add(t);
            return ds;
        }

        internal static object[][] Rows(DataTable table)
        {
            // ItemArray gives each row's values, so Assert.Equal compares them element by element
            // and ignores table and column names.
            return table.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToArray();
        }

        /// <summary>
        /// Each case stores two geometries in one file, mixing single and multi parts for lines and
        /// polygons, and expects both WKT strings back unchanged.
        /// </summary>
        [Theory]
        [InlineData("POINT (1 2)", "POINT (3 4)")]
        [InlineData("LINESTRING (0 0, 1 1)", "MULTILINESTRING ((0 0, 1 1), (2 2, 3 3))")]
        [InlineData("POLYGON ((0 0, 0 4, 4 4, 0 0))", "MULTIPOLYGON (((0 0, 0 1, 1 1, 0 0)), ((5 5, 5 6, 6 6, 5 5)))")]
        [InlineData("MULTIPOINT ((0 0), (1 1))", "MULTIPOINT ((2 2), (3 3))")]
        public void ShapefileRoundTripsRowsAttributesAndGeometry(string first, string second)
        {
            var path = Path.Combine(_dir, "data.shp");
            var table = Attributes("data", (first, 0, 0), (second, 0, 0));

            new ShapeFileDataParser(path, null).SaveData(Set(table));
            var read = new ShapeFileDataParser(path, null).ParseData().Tables["data"];

            Assert.Equal(Rows(table), Rows(read));
            // dBase attribute field names hold at most ten characters, so GroundLevel comes back
            // as GroundLeve while the shorter names survive.
            Assert.Equal(new[] { "Name", "GroundLeve", "Count", "Built", "geometry" }, read.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { typeof(string), typeof(double), typeof(int), typeof(DateTime), typeof(string) }, read.Columns.Cast<DataColumn>().Select(c => c.DataType));
        }

        [Fact]
        public void ShapefileFromCoordinateColumns()
        {
            var points = new DataTable("p");
            points.Columns.Add("X", typeof(double));
            points.Columns.Add("Y", typeof(double));
            points.Rows.Add(1.0, 2.0);
            var links = new DataTable("l");
            foreach (var c in new[] { "FromX", "FromY", "ToX", "ToY" })
                links.Columns.Add(c, typeof(double));
            links.Rows.Add(0.0, 1.0, 2.0, 3.0);

            new ShapeFileDataParser(Path.Combine(_dir, "p.shp"), null).SaveData(Set(points));
            new ShapeFileDataParser(Path.Combine(_dir, "l.shp"), null).SaveData(Set(links));

            // With no geometry column, X and Y are expected to become a point, and FromX, FromY,
            // ToX and ToY a two-vertex line, so (0,1)-(2,3) gives LINESTRING (0 1, 2 3).
            Assert.Equal("POINT (1 2)", new ShapeFileDataParser(Path.Combine(_dir, "p.shp"), null).ParseData().Tables[0].Rows[0]["geometry"]);
            Assert.Equal("LINESTRING (0 1, 2 3)", new ShapeFileDataParser(Path.Combine(_dir, "l.shp"), null).ParseData().Tables[0].Rows[0]["geometry"]);
        }

        [Fact]
        public void ShapefileProjectionIsWrittenAndReprojectedOnRead()
        {
            var path = Path.Combine(_dir, "geo.shp");
            var wgs84 = GeographicCoordinateSystem.WGS84.WKT;
            new ShapeFileDataParser(path, wgs84).SaveData(Set(Attributes("geo", ("POINT (10 50)", 0, 0))));

            // The WKT given when saving is written unchanged to the .prj file beside the .shp.
            Assert.Equal(wgs84, File.ReadAllText(Path.ChangeExtension(path, "prj")));
            Assert.Equal("POINT (10 50)", new ShapeFileDataParser(path, wgs84).ParseData().Tables[0].Rows[0]["geometry"]);
            // Reading with a different target system reprojects. 10° east in Web Mercator is
            // 6378137 × 10 × π / 180 ≈ 1113194.9 metres.
            var projected = (string)new ShapeFileDataParser(path, ProjectedCoordinateSystem.WebMercator.WKT).ParseData().Tables[0].Rows[0]["geometry"];
            Assert.StartsWith("POINT (1113194.9", projected);

            // Without the .prj the source system is unknown, so the stored coordinates are
            // expected unchanged even though a target system is given.
            File.Delete(Path.ChangeExtension(path, "prj"));
            Assert.Equal("POINT (10 50)", new ShapeFileDataParser(path, ProjectedCoordinateSystem.WebMercator.WKT).ParseData().Tables[0].Rows[0]["geometry"]);
        }

        [Fact]
        public void MissingFilesGiveNull()
        {
            // These three parsers return null for a missing path instead of throwing, unlike the
            // ODBC and XML parsers in the office tests.
            Assert.Null(new ShapeFileDataParser(Path.Combine(_dir, "none.shp"), null).ParseData());
            Assert.Null(new GeoDatabaseDataParser(Path.Combine(_dir, "none.gdb")).ParseData());
            Assert.Null(new DwgDataParser(Path.Combine(_dir, "none.dxf")).ParseData());
        }

        [Fact]
        public void GeodatabaseRoundTripsTwoFeatureClasses()
        {
            var path = Path.Combine(_dir, "net.gdb");
            var nodes = Attributes("Nodes", ("POINT (1 2)", 0, 0));
            var pipes = Attributes("Pipes", ("LINESTRING (0 0, 1 1)", 0, 0), ("LINESTRING (1 1, 2 0)", 0, 0));

            new GeoDatabaseDataParser(path).SaveData(Set(nodes, pipes));
            var read = new GeoDatabaseDataParser(path).ParseData();

            // Each DataTable becomes a feature class named after it, and the classes are expected
            // back in the order saved.
            Assert.Equal(new[] { "Nodes", "Pipes" }, read.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal(Rows(nodes), Rows(read.Tables["Nodes"]));
            Assert.Equal(Rows(pipes), Rows(read.Tables["Pipes"]));
        }

        [Fact]
        public void DrawingLayersBecomeTables()
        {
            var path = Path.Combine(_dir, "plan.dxf");
            // The group codes follow DXF. 0 starts an entity and 8 names its layer. 10, 20 and 30
            // are the first x, y and z, and 11 and 21 are a line's end point. 90 is a polyline's
            // vertex count and 70 its flags, where bit 1 marks it closed.
            File.WriteAllLines(path, new[]
            {
                "0", "SECTION", "2", "ENTITIES",
                "0", "POINT", "8", "Manholes", "10", "1.5", "20", "2.5", "30", "0",
                "0", "LINE", "8", "Pipes", "10", "0", "20", "0", "11", "3", "21", "4",
                "0", "LWPOLYLINE", "8", "Pipes", "90", "3", "70", "0", "10", "0", "20", "0", "10", "1", "20", "1", "10", "2", "20", "0",
                "0", "LWPOLYLINE", "8", "Areas", "90", "3", "70", "1", "10", "0", "20", "0", "10", "1", "20", "1", "10", "2", "20", "0",
                "0", "ENDSEC", "0", "EOF"
            });

            var ds = new DwgDataParser(path).ParseData();

            Assert.Equal("POINT (1.5 2.5)", ds.Tables["Manholes"].Rows[0]["geometry"]);
            // Each layer becomes a table and entities keep file order, so the LINE and the open
            // LWPOLYLINE on Pipes are rows 0 and 1.
            Assert.Equal(new object[] { "LINESTRING (0 0, 3 4)", "LINESTRING (0 0, 1 1, 2 0)" }, ds.Tables["Pipes"].Rows.Cast<DataRow>().Select(r => r["geometry"]));
            // The closed polyline becomes a polygon whose ring repeats the first vertex (0 0) at
            // the end. The EntityType column keeps the DXF entity name.
            Assert.Equal("POLYGON ((0 0, 1 1, 2 0, 0 0))", ds.Tables["Areas"].Rows[0]["geometry"]);
            Assert.Equal("LWPOLYLINE", ds.Tables["Areas"].Rows[0]["EntityType"]);
        }
    }
}
