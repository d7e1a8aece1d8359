/*
 * Imports DataSets into a fresh SQLite model file per test through Converter, then reads the
 * result back with raw SQL. Source builds typed tables from row arrays, and _Nodes and
 * _NodeMapping give a standard node table and its field mapping. _Import runs Validation and then,
 * only if it passes, Convert on the same converter. The tests cover value and geometry conversion,
 * the four transfer modes, key renaming, rollback of a failed import, validation messages,
 * progress events and preview limits. Table and Field come from ConvertTests through the static
 * import.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataTables;
using LANNOLOR.Amelia.SharedComponents;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.Properties;
using LANNOLOR.Amelia.Tools.ImportUI.Data;
using Microsoft.Data.Sqlite;
using Xunit;
using static ImportEngine.Tests.ConvertTests;

namespace ImportEngine.Tests
{
    /// <summary>
    /// Imports from a DataSet into the model database.
    /// </summary>
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// A GUID name keeps each test's database file apart. The constructor creates the model in
        /// it, and Dispose closes the model before deleting the file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
        private readonly ModelDatabase _model;

        public ImportTests()
        {
            _model = new ModelDatabase(_path);
        }

        public void Dispose()
        {
            // The model must let go of the file first, or File.Delete can fail on a file still in
            // use.
            _model.Dispose();
            File.Delete(_path);
        }

        /// <summary>
        /// Each tuple becomes one table. A column's type comes from the first non-null value in
        /// that column across the rows and falls back to string when every value is null, so a row
        /// { "N1", 1.5 } gives a string column and a double column. Null values are stored as
        /// DBNull.
        /// </summary>
        internal static DataSet Source(params (string name, string[] columns, object[][] rows)[] tables)
        {
            var ds = new DataSet();
            foreach (var (name, columns, rows) in tables)
            {
                var dt = ds.Tables.Add(name);
                for (var i = 0; i < columns.Length; i++)
                    dt.Columns.Add(columns[i], rows.Select(r => r[i]).FirstOrDefault(v => v != null && v != DBNull.Value)?.GetType() ?? typeof(string));
                foreach (var row in rows)
                    dt.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
            }
            return ds;
        }

        private static DataSet _Nodes(params object[][] rows)
        {
            // The column order matches the row arrays the tests pass: ID, Type, SC, Depth, X, Y.
            return Source(("Nodes", new[] { "ID", "Type", "SC", "Depth", "X", "Y" }, rows));
        }

        private static TableFieldsDefinition _NodeMapping(params FieldMappingDefinition[] extra)
        {
            // GroundLevel has no source column and is computed from the expression Depth * 2, so a
            // Depth of 1.5 imports as 3.0. Extra fields are appended after the standard ones.
            return Table("Nodes", "msm_Node", new[] { Field("ID", "MUID"), Field("Type", "NodeTypeNo"), Field("SC", "StatusCode"),
                Field("Depth", "Diameter"), Field(null, "GroundLevel", "Depth * 2"), Field("X", "X"), Field("Y", "Y") }.Concat(extra).ToArray());
        }

        /// <summary>
        /// The converter is returned so tests can inspect its mapping groups. Convert is skipped
        /// when validation fails, so the model stays untouched.
        /// </summary>
        private (Converter converter, List<ValidationMessage> messages, bool ok) _Import(DataSet source, TransferMode mode, params TableFieldsDefinition[] tables)
        {
            var converter = Converter.CreateConvert(tables.ToList(), mode);
            var src = new ADataSet { Data = source };
            var target = new ADataSet { Data = _model };
            var ok = converter.Validation(src, target, out var messages);
            if (ok)
                converter.Convert(src, target);
            return (converter, messages, ok);
        }

        internal List<object[]> Sql(string sql)
        {
            // Pooling=False makes disposing the connection close the database file, so Dispose can
            // still delete it. Each row comes back as an object array in column order, with SQLite
            // integers as long.
            using (var connection = new SqliteConnection("Data Source=" + _path + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                var rows = new List<object[]>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                }
                return rows;
            }
        }

        [Fact]
        public void ImportWritesRowsValuesAndGeometry()
        {
            // N2 gives Basin and Estimated as names instead of codes. The test expects both to map
            // to 2 through the domain lists quoted in the validation cases.
            var source = _Nodes(new object[] { "N1", "1", "1", 1.5, 10.0, 20.0 }, new object[] { "N2", "Basin", "Estimated", 2.0, 11.0, 21.0 });
            var links = Source(("Links", new[] { "ID", "From", "To", "FX", "FY", "TX", "TY" },
                new[] { new object[] { "L1", "N1", "N2", 10.0, 20.0, 13.0, 24.0 } }));
            var catchments = Source(("Catchments", new[] { "ID", "Wkt" }, new[] { new object[] { "C1", "POLYGON ((0 0, 4 0, 4 3, 0 0))" } }));
            // Merge adds the other tables to the same DataSet, so one converter handles nodes,
            // links and two catchment sources.
            source.Merge(links);
            source.Merge(catchments);
            // Areas carries its geometry as WKB bytes while Catchments carries WKT. Both map to
            // the geometry field of msm_Catchment.
            source.Merge(Source(("Areas", new[] { "ID", "Wkb" }, new[] { new object[] { "C2", GeoAPIHelper.GetWKBFromWKT("POLYGON ((0 0, 2 0, 2 2, 0 0))") } })));

            var (converter, messages, ok) = _Import(source, TransferMode.Update, _NodeMapping(),
                Table("Links", "msm_Link", Field("ID", "MUID"), Field("From", "_FromNodeID"), Field("To", "_ToNodeID"),
                    Field("FX", "FromX"), Field("FY", "FromY"), Field("TX", "ToX"), Field("TY", "ToY")),
                Table("Catchments", "msm_Catchment", Field("ID", "MUID"), Field("Wkt", "geometry")),
                Table("Areas", "msm_Catchment", Field("ID", "MUID"), Field("Wkb", "geometry")));

            Assert.True(ok, string.Join("; ", messages));
            Assert.Empty(messages);
            var nodes = Sql("SELECT MUID, NodeTypeNo, StatusCode, Diameter, GroundLevel, Geometry FROM msm_Node ORDER BY MUID");
            // GroundLevel 3.0 and 4.0 are Depth × 2. SQLite returns integer columns as long, hence
            // 1L.
            Assert.Equal(new object[] { "N1", 1L, 1L, 1.5, 3.0 }, nodes[0].Take(5));
            Assert.Equal(new object[] { "N2", 2L, 2L, 2.0, 4.0 }, nodes[1].Take(5));
            Assert.Equal("POINT (11 21)", GeoAPIHelper.GetWKTFromWKB((byte[])nodes[1][5]));
            var link = Sql("SELECT _FromNodeID, _ToNodeID, Length, Geometry FROM msm_Link").Single();
            // Length is expected to be derived from the link geometry: the distance from (10, 20)
            // to (13, 24) is √(3² + 4²) = 5.
            Assert.Equal(new object[] { "N1", "N2", 5.0 }, link.Take(3));
            Assert.Equal("LINESTRING (10 20, 13 24)", GeoAPIHelper.GetWKTFromWKB((byte[])link[3]));
            var areas = Sql("SELECT Geometry FROM msm_Catchment ORDER BY MUID");
            Assert.Equal(new[] { "POLYGON ((0 0, 4 0, 4 3, 0 0))", "POLYGON ((0 0, 2 0, 2 2, 0 0))" }, areas.Select(r => GeoAPIHelper.GetWKTFromWKB((byte[])r[0])));
            // The first mapping group is the node table, which received two rows.
            Assert.Equal(2, converter.MappingGroups[0].EffectedImportedDataCount);
        }

        /// <summary>
        /// Each run first imports N1 = 1.0 and N9 = 9.0, then N1 = 5.0 and N2 = 2.0 with the mode
        /// under test. Append adds N2 but leaves N1 at 1.0. Replace overwrites N1 and adds nothing.
        /// Update overwrites and adds. Sync also overwrites and adds, and drops N9 because the
        /// second source lacks it.
        /// </summary>
        [Theory]
        [InlineData(TransferMode.Append, "N1:1.0,N2:2.0,N9:9.0")]
        [InlineData(TransferMode.Replace, "N1:5.0,N9:9.0")]
        [InlineData(TransferMode.Update, "N1:5.0,N2:2.0,N9:9.0")]
        [InlineData(TransferMode.Sync, "N1:5.0,N2:2.0")]
        public void TransferModesDecideWhatIsWritten(TransferMode mode, string expected)
        {
            _Import(_Nodes(new object[] { "N1", "1", "1", 1.0, 0.0, 0.0 }, new object[] { "N9", "1", "1", 9.0, 0.0, 0.0 }), TransferMode.Update, _NodeMapping());

            var (_, messages, ok) = _Import(_Nodes(new object[] { "N1", "1", "1", 5.0, 0.0, 0.0 }, new object[] { "N2", "1", "1", 2.0, 0.0, 0.0 }), mode, _NodeMapping());

            Assert.True(ok, string.Join("; ", messages));
            Assert.Equal(expected, string.Join(",", Sql("SELECT MUID, Diameter FROM msm_Node ORDER BY MUID").Select(r => $"{r[0]}:{r[1]:0.0}")));
        }

        [Fact]
        public void AppendWithoutPrimaryMappingInsertsNewMuids()
        {
            var source = _Nodes(new object[] { "N1", "1", "1", 1.0, 0.0, 0.0 }, new object[] { "N1", "1", "1", 2.0, 0.0, 0.0 });

            // With no MUID mapping, each row gets a new key built from the table name and a
            // counter, so the duplicate IDs in the source do not matter.
            var (_, messages, ok) = _Import(source, TransferMode.Append, Table("Nodes", "msm_Node", Field("Depth", "Diameter")));

            Assert.True(ok, string.Join("; ", messages));
            Assert.Equal(new[] { "msm_Node_1", "msm_Node_2" }, Sql("SELECT MUID FROM msm_Node ORDER BY MUID").Select(r => r[0]));
        }

        [Fact]
        public void KeyOfAnotherAlternativeIsRenamedAndLinksFollow()
        {
            // N1 already exists in alternative 1. The imported N1 in the base alternative (altid
            // 0) is expected to be renamed Base_N1, and the link's from-node reference follows the
            // new name.
            Sql("INSERT INTO msm_Node (MUID, altid) VALUES ('N1', 1)");
            var source = Source(("Links", new[] { "ID", "From", "To" }, new[] { new object[] { "L1", "N1", "N2" } }));
            // N1 appears twice in the source. The test expects the later row, with Depth 2.0, to
            // set the stored Diameter.
            source.Merge(_Nodes(new object[] { "N1", "1", "1", 1.0, 0.0, 0.0 }, new object[] { "N2", "1", "1", 1.0, 1.0, 1.0 }, new object[] { "N1", "1", "1", 2.0, 0.0, 0.0 }));

            var (_, messages, ok) = _Import(source, TransferMode.Update,
                Table("Links", "msm_Link", Field("ID", "MUID"), Field("From", "_FromNodeID"), Field("To", "_ToNodeID")), _NodeMapping());

            Assert.True(ok, string.Join("; ", messages));
            Assert.Equal(new[] { "Base_N1", "N2" }, Sql("SELECT MUID FROM msm_Node WHERE altid = 0 ORDER BY MUID").Select(r => r[0]));
            Assert.Equal(2.0, Sql("SELECT Diameter FROM msm_Node WHERE MUID = 'Base_N1'").Single()[0]);
            Assert.Equal(new object[] { "Base_N1", "N2" }, Sql("SELECT _FromNodeID, _ToNodeID FROM msm_Link").Single());
        }

        [Fact]
        public void FailingGroupRollsBackTheWholeImportAndGroupsShareATable()
        {
            // Both groups write msm_Node. The first Bad row holds a date that cannot be parsed, so
            // Convert throws partway through, and the test checks that the node group's rows were
            // rolled back as well.
            var source = _Nodes(new object[] { "N1", "1", "1", 1.0, 0.0, 0.0 });
            source.Merge(Source(("Bad", new[] { "ID", "When" }, new[] { new object[] { "N5", "not a date" }, new object[] { "N1", "2020-01-03" } })));
            // Convert is called without Validation here, so the bad date surfaces as an exception
            // instead of a message.
            var converter = Converter.CreateConvert(new List<TableFieldsDefinition> { _NodeMapping(),
                Table("Bad", "msm_Node", Field("ID", "MUID"), Field("When", "InstallDate")) }, TransferMode.Update);
            var scenarios = (ScenarioManager)_model.DataSource.ScenarioManager;

            Assert.ThrowsAny<Exception>(() => converter.Convert(new ADataSet { Data = source }, new ADataSet { Data = _model }));
            Assert.Empty(Sql("SELECT MUID FROM msm_Node"));
            // No change commands may remain from the failed run.
            Assert.Empty(scenarios.LastSyncedCommands);

            // With the date fixed, the same converter succeeds and leaves two nodes, N1 and N5.
            // The commands recorded for msm_Node hold fields from both groups: geometry from the
            // nodes' X and Y, and InstallDate from Bad. Nothing lands on the undo list.
            source.Tables["Bad"].Rows[0]["When"] = "2020-01-02";
            converter.Convert(new ADataSet { Data = source }, new ADataSet { Data = _model });
            Assert.Equal(2, Sql("SELECT MUID FROM msm_Node").Count);
            Assert.Contains(scenarios.LastSyncedCommands["msm_Node"], c => c.Field == "geometry");
            Assert.Contains(scenarios.LastSyncedCommands["msm_Node"], c => c.Field == "InstallDate");
            Assert.Empty(_model.DataSource.UndoList);
        }

        /// <summary>
        /// Each case yields rows, a mapping, an expected message fragment, an expected priority
        /// and, optionally, the job-variable switch. Only an Error makes Validation return false,
        /// so the Warning case still passes.
        /// </summary>
        public static IEnumerable<object[]> InvalidImports()
        {
            var ok = new object[] { "N1", "1", "1", 1.0, 0.0, 0.0 };
            // Without an ID-to-MUID mapping, Update mode reports a missing primary key.
            yield return new object[] { new[] { ok }, Table("Nodes", "msm_Node", Field("Depth", "Diameter")),
                string.Format(Resources.MappingGroup_mapping_PrimaryKey_Miss, "msm_Node"), MsgPriority.Error };
            yield return new object[] { new[] { ok }, _NodeMapping(Field("Depth", "Nope")),
                string.Format(Resources.Mapping_TargetColumn_NotExist, "Nope", "msm_Node"), MsgPriority.Error };
            // This repeats the previous case with job variables disabled, and the unknown-column
            // error must still appear.
            yield return new object[] { new[] { ok }, _NodeMapping(Field("Depth", "Nope")),
                string.Format(Resources.Mapping_TargetColumn_NotExist, "Nope", "msm_Node"), MsgPriority.Error, false };
            // X holds an empty string, which also makes Source type the X column as string. An
            // empty X is reported as a geometry conversion error.
            yield return new object[] { new[] { new object[] { "N1", "1", "1", 1.0, "", 0.0 } }, Table("Nodes", "msm_Node", Field("ID", "MUID"), Field("X", "X"), Field(null, "Y", "Depth * 2")),
                string.Format(Resources.GeoMapping_convert_failed, "X", "msm_Node", Resources.GeoMapping_GeoX_can_t_be_empty), MsgPriority.Error };
            yield return new object[] { new[] { new object[] { "N1", "7", "1", 1.0, 0.0, 0.0 } }, _NodeMapping(),
                "Valid Domains are: (1, Manhole),(2, Basin),(3, Outlet)", MsgPriority.Error };
            yield return new object[] { new[] { new object[] { "N1", "1", "Guessed", 1.0, 0.0, 0.0 } }, _NodeMapping(),
                "Valid Statuscode Ids are: (0, Unknown),(1, Measured),(2, Estimated)", MsgPriority.Error };
            // The Type value 1 mapped into InstallDate is only a warning, so validation still
            // passes.
            yield return new object[] { new[] { new object[] { "N1", "1", "1", 1.0, 0.0, 0.0 } }, _NodeMapping(Field("Type", "InstallDate")),
                "Value '1' is not valid for column 'InstallDate'", MsgPriority.Warning };
            // An empty ID counts as a missing primary key value.
            yield return new object[] { new[] { new object[] { "", "1", "1", 1.0, 0.0, 0.0 } }, _NodeMapping(),
                Resources.MappingGroup_primary_key_mapping, MsgPriority.Error };
            yield return new object[] { new[] { ok }, _NodeMapping(Field(null, "Description", "Depth +")),
                string.Format(Resources.Mapping_Expression_is_not_valid, "Depth +", "Nodes"), MsgPriority.Error };
            // A null expected message tells the test method to put a line WKT into ID. ID maps to
            // the geometry of a point table, which gives the Point versus LineString error.
            yield return new object[] { new[] { ok }, Table("Nodes", "msm_Node", Field("ID", "MUID"), Field("ID", "geometry")), null, MsgPriority.Error };
            yield return new object[] { new[] { ok }, Table("Nodes", "msm_Node", Field("ID", "MUID"), Field("Type", "geometry")), "is not a valid Well-known text", MsgPriority.Error };
            // Mapping both geometry and X for one table is reported as an error naming both
            // fields.
            yield return new object[] { new[] { ok }, Table("Nodes", "msm_Node", Field("ID", "MUID"), Field("Type", "geometry"), Field("X", "X")),
                "Source table validator in table \"msm_Node\" caused exception: geometry, X", MsgPriority.Error };
            // msm_Nodes is not a model table, so the table mapping itself fails.
            yield return new object[] { new[] { ok }, Table("Nodes", "msm_Nodes", Field("ID", "MUID")),
                string.Format(Resources.MappingGroup_Table_MappingError, "Nodes", "msm_Nodes"), MsgPriority.Error };
        }

        [Theory]
        [MemberData(nameof(InvalidImports))]
        public void ValidationAgainstTheModel(object[][] rows, TableFieldsDefinition mapping, string expected, MsgPriority priority, bool jobVariables = true)
        {
            var source = _Nodes(rows);
            if (expected == null)
            {
                source.Tables[0].Rows[0]["ID"] = "LINESTRING (0 0, 1 1)";
                expected = "Expected type is Point, Actual type is LineString";
            }

            var converter = Converter.CreateConvert(new List<TableFieldsDefinition> { mapping }, TransferMode.Update);
            converter.IsJobVariableEnable = jobVariables;
            var ok = converter.Validation(new ADataSet { Data = source }, new ADataSet { Data = _model }, out var messages);

            // Validation is expected to pass exactly when the expected message is not an Error.
            Assert.Equal(priority != MsgPriority.Error, ok);
            Assert.Contains(messages, m => m.Priority == priority && m.Message.Contains(expected));
        }

        [Fact]
        public void ProgressIsReportedPerRowAndPreviewLimitsRows()
        {
            var rows = Enumerable.Range(1, 10).Select(i => new object[] { "N" + i, "1", "1", 1.0, 0.0, 0.0 }).ToArray();
            var converter = Converter.CreateConvert(new List<TableFieldsDefinition> { Table("Nodes", "msm_Node", Field("ID", "MUID"), Field("Depth", "Diameter")) }, TransferMode.Update);
            var handled = new List<int>();
            // The handler records the zero-based index of each row as it is handled.
            converter.TableDataImporting += (s, e) => handled.Add(e.CurrentRowHandledIndex);

            Assert.True(converter.Validation(new ADataSet { Data = _Nodes(rows) }, new ADataSet { Data = _model }, out _));
            converter.Convert(new ADataSet { Data = _Nodes(rows) }, new ADataSet { Data = _model });
            // Indices 0 to 9 appear twice, because Validation walks every row once and Convert
            // walks them again.
            Assert.Equal(Enumerable.Range(0, 10).Concat(Enumerable.Range(0, 10)), handled);

            // Partial preview caps each group at two rows, so only two of the ten are imported.
            converter.PreviewMode = Converter.PreviewModeEnum.PartialPreview;
            converter.Convert(new ADataSet { Data = _Nodes(rows) }, new ADataSet { Data = _model });
            Assert.Equal(2, converter.MappingGroups[0].CountLimit);
            Assert.Equal(2, converter.MappingGroups[0].EffectedImportedDataCount);
        }

        [Fact]
        public void TableFromDictionariesIsTypedByTheModelColumns()
        {
            var data = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "MUID", "N1" }, { "Diameter", 1.5 }, { "NodeTypeNo", 2 } }
            };

            // The column types come from the model's msm_Node columns, so the boxed int 2 for
            // NodeTypeNo stays an int.
            var table = (DataTable)new ADataTable(_model.GetCSTable("msm_Node"), data).Data;

            Assert.Equal(new[] { typeof(string), typeof(double), typeof(int) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(2, table.Rows[0]["NodeTypeNo"]);
        }
    }
}
