/*
 * Tests the convert job, which maps a small in-memory node table into a fresh DataSet target. The
 * converter is built either from table and field mapping definitions or from job and section
 * configurations. The builders NodeSource, Table, Field and Job are also used by the other test
 * classes through a static import. Most runs call Validation before Convert and only convert when
 * validation passes. The tests then look up the target tables by name and check the written rows,
 * transfer modes, topology settings, variables and the error messages validation returns.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.Properties;
using LANNOLOR.Amelia.Tools.ImportUI.Data;
using Xunit;

namespace ImportEngine.Tests
{
    /// <summary>
    /// The convert job: a DataSet source mapped into a DataSet target.
    /// </summary>
    public class ConvertTests
    {
        /// <summary>
        /// Three node rows. N2 and N3 share the Name 'b', which the distinct case relies on, and
        /// their depths of 1.5, 2.0 and 3.0 straddle the 1.6 filter used later.
        /// </summary>
        internal static DataSet NodeSource()
        {
            var dt = new DataTable("Nodes");
            dt.Columns.Add("ID", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Depth", typeof(double));
            dt.Columns.Add("X", typeof(double));
            dt.Columns.Add("Y", typeof(double));
            dt.Rows.Add("N1", "a", 1.5, 10.0, 20.0);
            dt.Rows.Add("N2", "b", 2.0, 11.0, 21.0);
            dt.Rows.Add("N3", "b", 3.0, 12.0, 22.0);
            var ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        /// <summary>
        /// Pairs a source table with a target table and the given field mappings. Tests later find
        /// the written table in the target DataSet by this target name.
        /// </summary>
        internal static TableFieldsDefinition Table(string source, string target, params FieldMappingDefinition[] fields)
        {
            var t = new TableFieldsDefinition
            {
                Table = new TableMappingDefinition(source, target, MappingDefinitionType.TableDefinition)
            };
            t.Fields.AddRange(fields);
            return t;
        }

        /// <summary>
        /// A field with a null source and an expression computes its target value from the row
        /// instead of copying a column, as with Depth * 2.
        /// </summary>
        internal static FieldMappingDefinition Field(string source, string target, string expression = null)
        {
            return new FieldMappingDefinition(source, target, MappingDefinitionType.FieldDefinition) { Expression = expression };
        }

        /// <summary>
        /// Builds an Update-mode converter and wraps the source and an empty target DataSet. It
        /// converts only when validation succeeds, so a failed validation leaves the target empty
        /// and the messages explain why. The whole tuple is returned so each test can pick the
        /// parts it checks.
        /// </summary>
        private static (Converter, ADataSet, ADataSet, List<ValidationMessage>, bool) _Run(DataSet source, params TableFieldsDefinition[] tables)
        {
            var converter = Converter.CreateConvert(tables.ToList(), TransferMode.Update);
            var src = new ADataSet { Data = source };
            var target = new ADataSet { Data = new DataSet() };
            var ok = converter.Validation(src, target, out var messages);
            if (ok)
                converter.Convert(src, target);
            return (converter, src, target, messages, ok);
        }

        [Fact]
        public void ConvertMapsColumnsExpressionsAndCoordinates()
        {
            // Traced for row N2: Depth 2.0 * 2 gives 4.0, and the string expression "N_" + Name
            // with Name b gives N_b. X and Y are copied unchanged.
            var (_, _, target, messages, ok) = _Run(NodeSource(), Table("Nodes", "Out",
                Field("ID", "MUID"), Field("Name", "Label"), Field(null, "Depth2", "Depth * 2"),
                Field(null, "Code", "\"N_\" + Name"), Field("X", "X"), Field("Y", "Y")));

            // The joined messages are the failure text, so a failed validation shows its errors.
            Assert.True(ok, string.Join("; ", messages));
            Assert.Empty(messages);
            var table = ((DataSet)target.Data).Tables["Out"];
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal("N2", table.Rows[1]["MUID"]);
            Assert.Equal("b", table.Rows[1]["Label"]);
            Assert.Equal(4.0, table.Rows[1]["Depth2"]);
            Assert.Equal("N_b", table.Rows[1]["Code"]);
            Assert.Equal(11.0, table.Rows[1]["X"]);
            Assert.Equal(21.0, table.Rows[1]["Y"]);
        }
    
        /// <summary>
        /// Builds an enabled section (its Section value is True) with Source and Target properties,
        /// followed by the given properties. The type separates section settings from assignments,
        /// and expr marks an assignment value as an expression rather than a column name.
        /// </summary>
        private static SectionConfiguration _Section(string source, string target, params (string prop, string value, TableNodeType type, bool expr)[] props)
        {
            var section = new SectionConfiguration { Section = new TablePropertyValue { Value = "True" } };
            section.SectionProps.Add(new TablePropertyValue { Property = "Source", Value = source, TableNodeType = TableNodeType.SectionProperty });
            section.SectionProps.Add(new TablePropertyValue { Property = "Target", Value = target, TableNodeType = TableNodeType.SectionProperty });
            foreach (var p in props)
                section.SectionProps.Add(new TablePropertyValue { Property = p.prop, Value = p.value, TableNodeType = p.type, IsExpression = p.expr });
            return section;
        }

        /// <summary>
        /// An enabled job (its Job value is True) whose TargetType comes first. By their node type,
        /// the remaining properties are job settings, variable declarations and items, or topology
        /// flags and items.
        /// </summary>
        internal static JobConfiguration Job(string targetType, params (string prop, string value, JobNodeType type)[] props)
        {
            var job = new JobConfiguration { Job = new JobPropertyValue { Value = "True" } };
            job.JobProps.Add(new JobPropertyValue { Property = "TargetType", Value = targetType, JobNodeType = JobNodeType.JobProperty });
            foreach (var p in props)
                job.JobProps.Add(new JobPropertyValue { Property = p.prop, Value = p.value, JobNodeType = p.type });
            return job;
        }

        [Fact]
        public void JobConfigurationFiltersSortsDistinctsAndAssignsVariablesAndCoordinates()
        {
            // JobMode Append sets the converter's mode. The Variables node declares a double
            // variable named Factor, and the Topology node turns topology on with a SnapTolerance
            // item.
            var job = Job("ShapeFile", ("JobMode", "Append", JobNodeType.JobProperty),
                ("Variables", "True", JobNodeType.Variable), ("Factor", "double", JobNodeType.VariableItem),
                ("Topology", "True", JobNodeType.Topology), ("SnapTolerance", "0.5", JobNodeType.TopologyItem));
            const TableNodeType item = TableNodeType.AssignmentItem;
            // Traced on NodeSource: the filter keeps N2 (2.0) and N3 (3.0), Depth DESC puts N3
            // first, and distinct on Name leaves one row for b, which the assertions show is N3.
            // For that row Factor becomes 3.0 * 10 = 30, Top reads it as 30 + 1 = 31, and X is 12
            // + 1 = 13.
            var section = _Section("Nodes", "Out",
                ("Filter", "Depth > 1.6", TableNodeType.SectionProperty, false),
                ("Sort", "Depth DESC", TableNodeType.SectionProperty, false),
                ("Distinct", "Name", TableNodeType.SectionProperty, false),
                ("SelectionMode", "Replace", TableNodeType.SectionProperty, false),
                ("MUID", "ID", item, false), ("Factor", "Depth * 10", item, true), ("Top", "Factor + 1", item, true), ("Label", "Name", item, false),
                ("X", "X + 1", item, true), ("Y", "Y", item, false));
            // This overload reads the transfer mode, variables and topology from the job and
            // builds one mapping group from the section.
            var converter = Converter.CreateConvert(job, new List<SectionConfiguration> { section });
            var src = new ADataSet { Data = NodeSource() };
            var target = new ADataSet { Data = new DataSet() };

            Assert.True(converter.Validation(src, target, out var messages), string.Join("; ", messages));
            converter.Convert(src, target);

            // The job's Append mode applies to the converter, while the section's SelectionMode
            // Replace applies only to its own mapping group.
            Assert.Equal(TransferMode.Append, converter.TransferMode);
            Assert.Equal(TransferMode.Replace, converter.MappingGroups[0].TransferMode);
            Assert.True(converter.IsTopologyEnable);
            Assert.Equal("0.5", converter.JobTopologies["SnapTolerance"].TopologyValue);
            var table = ((DataSet)target.Data).Tables["Out"];
            // Assert.Single fails unless exactly one row survived the filter and distinct steps.
            var row = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal("N3", row["MUID"]);
            Assert.Equal("b", row["Label"]);
            Assert.Equal(31.0, row["Top"]);
            Assert.Equal(13.0, row["X"]);
            Assert.Equal(22.0, row["Y"]);
            // After conversion the variable holds the value computed for the written row, 3.0 *
            // 10.
            Assert.Equal(30.0, converter.JobVariables["Factor"].Value);
        }

        [Fact]
        public void DisabledJobAndSectionCreateNoGroups()
        {
            // A job with only its TargetType, used here just to be enabled or disabled.
            var job = Job("ShapeFile");
            var section = _Section("Nodes", "Out", ("MUID", "ID", TableNodeType.AssignmentItem, false));
            // A section whose Section value is False yields no mapping group, even though the job
            // is enabled.
            section.Section.Value = "False";
            Assert.Empty(Converter.CreateConvert(job, new List<SectionConfiguration> { section }).MappingGroups);
            // With the job and the section both disabled, there are still no groups.
            job.Job.Value = "False";
            Assert.Empty(Converter.CreateConvert(job, new List<SectionConfiguration> { section }).MappingGroups);
        }

        [Fact]
        public void LinkCoordinatesAndWktGeometryAreWritten()
        {
            // Link rows carry both end coordinates and a WKT column, so both ways of giving a
            // line's position are covered.
            var dt = new DataTable("Links");
            foreach (var c in new[] { "FX", "FY", "TX", "TY" })
                dt.Columns.Add(c, typeof(double));
            dt.Columns.Add("Wkt", typeof(string));
            dt.Rows.Add(0.0, 1.0, 2.0, 3.0, "LINESTRING (0 1, 2 3)");
            var ds = new DataSet();
            ds.Tables.Add(dt);

            // One source table feeds two target tables. Ends gets the four end coordinates, and
            // Shapes gets the WKT through the geometry target field.
            var (_, _, target, messages, ok) = _Run(ds,
                Table("Links", "Ends", Field("FX", "FromX"), Field("FY", "FromY"), Field("TX", "ToX"), Field("TY", "ToY")),
                Table("Links", "Shapes", Field("Wkt", "geometry")));

            Assert.True(ok, string.Join("; ", messages));
            var ends = ((DataSet)target.Data).Tables["Ends"].Rows[0];
            Assert.Equal(new object[] { 0.0, 1.0, 2.0, 3.0 }, new[] { ends["FromX"], ends["FromY"], ends["ToX"], ends["ToY"] });
            // The geometry field comes out as the same WKT text it was read from.
            Assert.Equal("LINESTRING (0 1, 2 3)", ((DataSet)target.Data).Tables["Shapes"].Rows[0]["geometry"]);
        }

        [Fact]
        public void PartialPreviewLimitsRows()
        {
            // Adds N4 to N20 for 20 source rows, so the preview limit, not the row count, decides
            // how many rows are written.
            var ds = NodeSource();
            for (var i = 4; i <= 20; i++)
                ds.Tables[0].Rows.Add("N" + i, "c", 1.0, 1.0, 1.0);
            var converter = Converter.CreateConvert(new List<TableFieldsDefinition> { Table("Nodes", "Out", Field("ID", "MUID"), Field("Name", "Label")) }, TransferMode.Update);
            // Partial preview caps the rows written per group. Here Convert is called directly,
            // without a prior Validation.
            converter.PreviewMode = Converter.PreviewModeEnum.PartialPreview;
            var target = new ADataSet { Data = new DataSet() };

            converter.Convert(new ADataSet { Data = ds }, target);

            // One field mapping gives a limit of 2; the loop stops once that many rows are written.
            Assert.Equal(2, converter.MappingGroups[0].CountLimit);
            Assert.Equal(2, ((DataSet)target.Data).Tables["Out"].Rows.Count);
        }

        /// <summary>
        /// Each case gives a change keyword that the theory applies, the field mappings from Nodes
        /// to Out, and a fragment that must appear in an error message. The third case puts an
        /// expression on X, so expressions in coordinate fields are checked too. The geometry cases
        /// map Name ('a', 'b') to geometry, which is not well-known text.
        /// </summary>
        public static IEnumerable<object[]> InvalidMappings()
        {
            yield return new object[] { null, new[] { Field("ID", "MUID"), Field("Nope", "Label") }, "The source column: 'Nope' is not exist" };
            yield return new object[] { null, new[] { Field("ID", "MUID"), Field(null, "Top", "Height + 1") }, "The source column: 'Height' is not exist" };
            yield return new object[] { null, new[] { Field(null, "X", "Height + 1"), Field("Y", "Y") }, "The source column: 'Height' is not exist" };
            yield return new object[] { "filter", new[] { Field("ID", "MUID") }, "Filter expression: " };
            yield return new object[] { "sort", new[] { Field("ID", "MUID") }, "Sorting expression: " };
            yield return new object[] { "distinct", new[] { Field("ID", "MUID") }, "Distinct expression: " };
            // Mapping X without Y is rejected, because GeoX and GeoY must be mapped together.
            yield return new object[] { null, new[] { Field("X", "X") }, "All fields GeoX/GeoY should be specified mapping." };
            // Mapping FromX, FromY and ToX without ToY fails the same way for the four line end
            // fields.
            yield return new object[] { null, new[] { Field("X", "FromX"), Field("Y", "FromY"), Field("Depth", "ToX") }, "All fields StartX/StartY/EndX/EndY should be specified mapping." };
            yield return new object[] { null, new[] { Field("ID", "MUID"), Field("Name", "geometry") }, "is not a valid Well-known text" };
            // Mapping geometry together with X is reported by the source table validator, which
            // names both fields.
            yield return new object[] { null, new[] { Field("Name", "geometry"), Field("X", "X") }, "Source table validator in table \"Out\" caused exception: geometry, X" };
            yield return new object[] { "table", new[] { Field("ID", "MUID") }, "Caught exception while mapping source to target table for table \"Missing\"" };
            // Paired with the empty change, which blanks X in row N2, so a row with an empty
            // coordinate is reported.
            yield return new object[] { "empty", new[] { Field("X", "X"), Field("Y", "Y") }, "Filed:X, Table:Nodes, Value'row ('{0}') GeoX/'{1}' and GeoY/'{2}' can't be empty'." };
        }

        [Theory]
        [MemberData(nameof(InvalidMappings))]
        public void ValidationReportsMappingErrors(string change, FieldMappingDefinition[] fields, string expected)
        {
            var ds = NodeSource();
            // Row index 1 is N2, and its X becomes DBNull.
            if (change == "empty")
                ds.Tables[0].Rows[1]["X"] = System.DBNull.Value;
            // The changes are applied to the mapping group after CreateConvert has built it, so
            // they exercise Validation rather than the builder.
            var converter = Converter.CreateConvert(new List<TableFieldsDefinition> { Table("Nodes", "Out", fields) }, TransferMode.Update);
            var group = converter.MappingGroups[0];
            // '>>>' is not a valid operator and Nope is not a column of Nodes, so each of these
            // changes must fail its SQL check.
            if (change == "filter")
                group.FilterExpression = "Depth >>> 1";
            if (change == "sort")
                group.SortExpression = "Nope DESC";
            if (change == "distinct")
                group.DistinctExpression = "Nope";
            // A source table name that is absent from the DataSet makes the mapping itself fail.
            if (change == "table")
                group.SourceTableName = "Missing";

            var ok = converter.Validation(new ADataSet { Data = ds }, new ADataSet { Data = new DataSet() }, out var messages);

            Assert.False(ok);
            // Only an Error-priority message containing the fragment counts; other messages may
            // appear as well.
            Assert.Contains(messages, m => m.Priority == MsgPriority.Error && m.Message.Contains(expected));
        }

        [Fact]
        public void ValidationRequiresGeometryForGeometryTargets()
        {
            // The ShapeFile target type needs a geometry, but the section maps only MUID.
            // Validation fails with the resource message formatted with the source table name.
            var section = _Section("Nodes", "Out", ("MUID", "ID", TableNodeType.AssignmentItem, false));
            var converter = Converter.CreateConvert(Job("ShapeFile"), new List<SectionConfiguration> { section });

            Assert.False(converter.Validation(new ADataSet { Data = NodeSource() }, new ADataSet { Data = new DataSet() }, out var messages));
            Assert.Contains(messages, m => m.Message == string.Format(Resources.MappingGroup_Geometry_Not_Set, "Nodes"));
        }
}
}
