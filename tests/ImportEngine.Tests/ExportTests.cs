/*
 * Tests against a model database file created for each test in a temporary folder. The constructor
 * imports two nodes, N1 at (0,0) and N2 at (10,0), and Dispose closes the model and deletes the
 * folder. Exports map msm_Node into a plain DataSet, with filters, sorting and distinct applied on
 * the model side. One exported table is saved as a shapefile and a workbook and then read back.
 * Link imports run with topology on and a snap tolerance of 1, and the tests then read the link
 * end node ids back from the model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Services.DataTables;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser;
using LANNOLOR.Amelia.Tools.ImportUI.Data;
using Xunit;
using static ImportEngine.Tests.ConvertTests;

namespace ImportEngine.Tests
{
    /// <summary>
    /// Export from the model database, and the topology step after an import.
    /// </summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and model.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly string _path;
        private readonly ModelDatabase _model;

        public ExportTests()
        {
            _path = Path.Combine(_dir, "model.sqlite");
            _model = new ModelDatabase(_path);
            var nodes = ImportTests.Source(("Nodes", new[] { "ID", "D", "X", "Y" },
                new[] { new object[] { "N1", 1.0, 0.0, 0.0 }, new object[] { "N2", 2.0, 10.0, 0.0 } }));
            // X and Y give each node its point geometry, which the export later reads back as WKT
            // such as POINT (10 0).
            _Run(nodes, Table("Nodes", "msm_Node", Field("ID", "MUID"), Field("D", "Diameter"), Field("X", "X"), Field("Y", "Y")));
        }

        public void Dispose()
        {
            // The model is disposed before its folder is deleted.
            _model.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Like the runner in ConvertTests, but the target is the model, and a failed validation
        /// fails the test at once.
        /// </summary>
        private Converter _Run(DataSet source, params TableFieldsDefinition[] tables)
        {
            var converter = Converter.CreateConvert(tables.ToList(), TransferMode.Update);
            var src = new ADataSet { Data = source };
            var target = new ADataSet { Data = _model };
            Assert.True(converter.Validation(src, target, out var messages), string.Join("; ", messages));
            converter.Convert(src, target);
            return converter;
        }

        /// <summary>
        /// Exports msm_Node to Out. The filter is set on the group after it is built, and a null
        /// filter exports every node.
        /// </summary>
        private DataTable _Export(string filter, params FieldMappingDefinition[] fields)
        {
            var converter = Converter.CreateConvert(new List<TableFieldsDefinition> { Table("msm_Node", "Out", fields) }, TransferMode.Update);
            converter.MappingGroups[0].FilterExpression = filter;
            var source = new ADataSet { Data = _model };
            var target = new ADataSet { Data = new DataSet() };
            Assert.True(converter.Validation(source, target, out var messages), string.Join("; ", messages));
            converter.Convert(source, target);
            return ((DataSet)target.Data).Tables["Out"];
        }

        [Fact]
        public void ExportCopiesModelRowsWithCoordinatesAndWkt()
        {
            var table = _Export(null, Field("MUID", "MUID"), Field("Diameter", "Size"), Field("X", "X"), Field("Y", "Y"));
            // The filter Diameter > 1 keeps only N2, and the geometry field is exported as WKT.
            var wkt = _Export("Diameter > 1", Field("MUID", "MUID"), Field("geometry", "geometry"));

            // Rows come in insertion order, N1 then N2, each flattened to MUID, Size, X and Y.
            Assert.Equal(new object[] { "N1", 1.0, 0.0, 0.0, "N2", 2.0, 10.0, 0.0 }, table.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
            var row = Assert.Single(wkt.Rows.Cast<DataRow>());
            Assert.Equal(new object[] { "N2", "POINT (10 0)" }, row.ItemArray);
        }

        [Fact]
        public void ExportedDataSetSavesAsShapefileAndWorkbook()
        {
            var table = _Export(null, Field("MUID", "MUID"), Field("Diameter", "Size"), Field("geometry", "geometry"));
            var shp = Path.ChangeExtension(_path, "shp");
            var xlsx = Path.ChangeExtension(_path, "xlsx");

            // table.DataSet is the DataSet the export wrote into, so both files hold the Out
            // table.
            new ShapeFileDataParser(shp, null).SaveData(table.DataSet);
            new SpreadsheetParser(xlsx).SaveData(table.DataSet);

            var fromShp = new ShapeFileDataParser(shp, null).ParseData().Tables[0];
            var fromXlsx = new SpreadsheetParser(xlsx).ParseData().Tables["Out"];
            // Row 1 is N2 in both formats, so both keep the row order, the Size value and the
            // geometry as WKT.
            Assert.Equal(new object[] { "N2", 2.0, "POINT (10 0)" }, fromShp.Rows[1].ItemArray);
            Assert.Equal(new object[] { "N2", 2.0, "POINT (10 0)" }, fromXlsx.Rows[1].ItemArray);
        }

        [Fact]
        public void RowsWithoutGeometryExport()
        {
            // N3 is added with only a MUID and no coordinates, so it has no geometry.
            _Run(ImportTests.Source(("More", new[] { "ID" }, new[] { new object[] { "N3" } })), Table("More", "msm_Node", Field("ID", "MUID")));

            var table = _Export("MUID = 'N3'", Field("MUID", "MUID"), Field("geometry", "geometry"));

            // A node without geometry exports a DBNull geometry value instead of failing.
            Assert.Equal(DBNull.Value, Assert.Single(table.Rows.Cast<DataRow>())["geometry"]);
        }

        /// <summary>
        /// Each case sets one expression that the model export cannot apply. Validation must reject
        /// it with the message prefix in the last argument.
        /// </summary>
        [Theory]
        [InlineData("Diameter >>> 1", null, null, "Filter expression: ")]
        [InlineData("Diameter BETWEEN 1 AND 2", null, null, "Filter expression: ")]
        [InlineData(null, "Diameter DESC NULLS LAST", null, "Sorting expression: ")]
        [InlineData(null, null, "upper(MUID)", "Distinct expression: ")]
        public void ModelExpressionsExportCannotApplyAreReported(string filter, string sort, string distinct, string expected)
        {
            var converter = Converter.CreateConvert(new List<TableFieldsDefinition> { Table("msm_Node", "Out", Field("MUID", "MUID")) }, TransferMode.Update);
            converter.MappingGroups[0].FilterExpression = filter;
            converter.MappingGroups[0].SortExpression = sort;
            converter.MappingGroups[0].DistinctExpression = distinct;

            Assert.False(converter.Validation(new ADataSet { Data = _model }, new ADataSet { Data = new DataSet() }, out var messages));
            Assert.Contains(messages, m => m.Message.StartsWith(expected));
        }

        /// <summary>
        /// Imports links into msm_Link through a job with topology on and a snap tolerance of 1.
        /// When geoFromConnection is false, the From and To id columns stay unmapped and
        /// connections must come from coordinates. When it is true, they map to _FromNodeID and
        /// _ToNodeID.
        /// </summary>
        private Converter _ImportLinks(bool geoFromConnection, params object[][] links)
        {
            var job = Job("Amelia", ("Topology", "True", JobNodeType.Topology), ("SnapTolerance", "1", JobNodeType.TopologyItem),
                ("GeoFromConnection", geoFromConnection.ToString(), JobNodeType.TopologyItem));
            var section = new SectionConfiguration { Section = new TablePropertyValue { Value = "True" } };
            section.SectionProps.Add(new TablePropertyValue { Property = "Source", Value = "Links", TableNodeType = TableNodeType.SectionProperty });
            section.SectionProps.Add(new TablePropertyValue { Property = "Target", Value = "msm_Link", TableNodeType = TableNodeType.SectionProperty });
            var columns = new[] { "ID", "From", "To", "FX", "FY", "TX", "TY" };
            var targets = new[] { "MUID", "_FromNodeID", "_ToNodeID", "FromX", "FromY", "ToX", "ToY" };
            for (var i = 0; i < columns.Length; i++)
            {
                // Indexes 1 and 2 are the From and To columns.
                if (i is 1 or 2 && !geoFromConnection)
                    continue;
                section.SectionProps.Add(new TablePropertyValue { Property = targets[i], Value = columns[i], TableNodeType = TableNodeType.AssignmentItem });
            }
            var converter = Converter.CreateConvert(job, new List<SectionConfiguration> { section });
            var source = new ADataSet { Data = ImportTests.Source(("Links", columns, links)) };
            var target = new ADataSet { Data = _model };
            Assert.True(converter.Validation(source, target, out var messages), string.Join("; ", messages));
            converter.Convert(source, target);
            return converter;
        }

        private Dictionary<string, List<object>> _Links()
        {
            // Maps each link MUID to its from and to node ids, in the order the fields are listed.
            return _model.GetCSTable("msm_Link").GetMuidAndFieldsWhereOrder(new List<string> { "_FromNodeID", "_ToNodeID" });
        }

        [Fact]
        public void TopologyConnectsLinksToNodesWithinTolerance()
        {
            // L1's ends (0.5,0) and (10,0.9) lie within 1 of N1 (0,0) and N2 (10,0). L2's start
            // (0,1.5) is 1.5 from N1, out of tolerance, so a new node is made there. L2's end
            // (20,0) and L3's start (20.5,0) are 0.5 apart, so they share one new node.
            _ImportLinks(false,
                new object[] { "L1", null, null, 0.5, 0.0, 10.0, 0.9 },
                new object[] { "L2", null, null, 0.0, 1.5, 20.0, 0.0 },
                new object[] { "L3", null, null, 20.5, 0.0, 30.0, 0.0 });

            var links = _Links();
            Assert.Equal(new object[] { "N1", "N2" }, links["L1"]);
            Assert.NotEqual("N1", links["L2"][0]);
            Assert.StartsWith("msm_Node_", (string)links["L2"][0]);
            Assert.Equal(links["L2"][1], links["L3"][0]);
            // The two imported nodes plus three created ones: L2's start, the shared node at
            // (20,0) and L3's end at (30,0).
            Assert.Equal(2 + 3, _model.GetCSTable("msm_Node").GetMUIDs().Count);
        }

        [Fact]
        public void TopologyRedrawsLinksFromTheirNodes()
        {
            // The link's own coordinates (0,5) to (10,5) differ from its nodes. With
            // GeoFromConnection the geometry is redrawn from N1 (0,0) to N2 (10,0).
            _ImportLinks(true, new object[] { "L1", "N1", "N2", 0.0, 5.0, 10.0, 5.0 });

            var geometry = _model.DataSource.GetMuidGeometriesWhereAndOrdered("msm_Link", null, null, true)["L1"];
            Assert.Equal("LINESTRING (0 0, 10 0)", LANNOLOR.Amelia.SharedComponents.GeoAPIHelper.GetWKTFromWKB(geometry));
        }
    }
}
