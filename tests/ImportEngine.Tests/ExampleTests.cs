/*
 * Runs the example program end to end on files in a temporary folder. A two-point shapefile is
 * written and imported into a new model database file, then the model is exported to a workbook.
 * Mappings are XML-serialized lists of TableFieldsDefinition. Main takes the source, the mapping
 * file and the target in that order and returns an exit code.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser;
using LANNOLOR.Amelia.Tools.ImportUI.Data;
using Xunit;
using static ImportEngine.Tests.ConvertTests;

namespace ImportEngine.Tests
{
    /// <summary>
    /// The example: a shapefile into a new model database, and that model out to a workbook.
    /// </summary>
    public class ExampleTests
    {
        /// <summary>
        /// Serializes the table mappings to an XML file in dir and returns its path for Main's
        /// second argument.
        /// </summary>
        private static string _Mapping(string dir, string name, params TableFieldsDefinition[] tables)
        {
            var path = Path.Combine(dir, name);
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(List<TableFieldsDefinition>)).Serialize(stream, tables.ToList());
            return path;
        }

        [Fact]
        public void ShapefileIntoModelAndModelOutToWorkbook()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var shp = Path.Combine(dir, "nodes.shp");
            var ds = new DataSet();
            ds.Tables.Add(GisFileTests.Attributes("nodes", ("POINT (1 2)", 0, 0), ("POINT (3 4)", 0, 0)));
            new ShapeFileDataParser(shp, null).SaveData(ds);
            var model = "model:" + Path.Combine(dir, "model.sqlite");
            var xlsx = Path.Combine(dir, "out.xlsx");

            var imported = ImportExample.Program.Main(new[] { shp, _Mapping(dir, "in.xml",
                Table("nodes", "msm_Node", Field("Name", "MUID"), Field("GroundLeve", "Diameter"), Field("geometry", "geometry"))), model });
            var wrong = ImportExample.Program.Main(new[] { shp, _Mapping(dir, "wrong.xml",
                Table("nodes", "msm_Node", Field("Name", "MUID"), Field("GroundLeve", "Width"))), model });
            var exported = ImportExample.Program.Main(new[] { model, _Mapping(dir, "out.xml",
                Table("msm_Node", "Nodes", Field("MUID", "MUID"), Field("Diameter", "Diameter"), Field("geometry", "geometry"))), xlsx });

            // The mapping to Width fails with 1 while the other two runs return 0. The export
            // still sees only the rows from the first import.
            Assert.Equal(new[] { 0, 1, 0 }, new[] { imported, wrong, exported });
            var rows = new SpreadsheetParser(xlsx).ParseData().Tables["Nodes"].Rows.Cast<DataRow>().Select(r => r.ItemArray).ToArray();
            // The names and GroundLeve values come from the attributes GisFileTests builds, and
            // the point geometries round-trip as WKT.
            Assert.Equal(new[] { new object[] { "n1", 1.5, "POINT (1 2)" }, new object[] { "n2", 3.0, "POINT (3 4)" } }, rows);
            Directory.Delete(dir, true);
        }
    }
}
