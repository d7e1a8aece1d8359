/*
 * Builds workbooks, SQLite and xlsx database files and XML exchange files in a per-test temporary
 * folder. It checks that the spreadsheet, ODBC and XML parsers read back what was written and fail
 * with the expected messages. Several tests write a .pfs config file beside the data file, and
 * _WithoutInstallationRoot points the installation-root variable at the temp folder for the config
 * lookup tests. Rows from the GIS tests compares tables by content.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ClosedXML.Excel;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.Properties;
using Microsoft.Data.Sqlite;
using Xunit;
using static ImportEngine.Tests.GisFileTests;

namespace ImportEngine.Tests
{
    /// <summary>
    /// Workbooks, ODBC database files and XML exchange files, made at run time. The tests that
    /// change AMELIA_INSTALLATION_ROOT share this class, so none runs beside them.
    /// </summary>
    public class OfficeFileTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test writes into its own folder, which
        /// Dispose deletes recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string _File(string name) => Path.Combine(_dir, name);

        /// <summary>
        /// Row B has a null Diameter, so each round trip also checks that DBNull survives.
        /// </summary>
        private static DataTable _Table(string name)
        {
            var dt = new DataTable(name);
            dt.Columns.Add("MUID", typeof(string));
            dt.Columns.Add("Diameter", typeof(double));
            dt.Rows.Add("A", 1.5);
            dt.Rows.Add("B", DBNull.Value);
            return dt;
        }

        [Fact]
        public void WorkbookSheetsBecomeTablesTypedByTheirHeaders()
        {
            var path = _File("book.xlsx");
            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add("Nodes");
                // A type in brackets in the header forces the column type, so the number 7 below
                // it is read as "7". Headers without a type give object columns.
                sheet.Cell(1, 1).Value = "Id (string)";
                sheet.Cell(1, 2).Value = "Depth";
                // The repeated Depth header in column 4 and the header-less column 3 are expected
                // to be dropped, so "no header" never appears.
                sheet.Cell(1, 4).Value = "Depth";
                sheet.Cell(1, 5).Value = "Note";
                sheet.Cell(2, 1).Value = 7;
                sheet.Cell(2, 2).Value = 1.5;
                sheet.Cell(2, 3).Value = "no header";
                sheet.Cell(3, 1).Value = "N2";
                sheet.Cell(3, 5).Value = "x";
                // A sheet without cells produces no table, which is why a single table is
                // expected.
                workbook.Worksheets.Add("Empty");
                workbook.SaveAs(path);
            }

            var ds = new SpreadsheetParser(path).ParseData();

            var table = Assert.Single(ds.Tables.Cast<DataTable>());
            Assert.Equal(new[] { "Id (string)", "Depth", "Note" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { typeof(string), typeof(object), typeof(object) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(new[] { new object[] { "7", 1.5, DBNull.Value }, new object[] { "N2", DBNull.Value, "x" } }, Rows(table));
            Assert.Null(new SpreadsheetParser(_File("none.xlsx")).ParseData());
        }

        [Fact]
        public void WorkbookRoundTripsADataSet()
        {
            var path = _File("out.xlsx");

            new SpreadsheetParser(path).SaveData(Set(_Table("Nodes"), _Table("Links")));
            var read = new SpreadsheetParser(path).ParseData();

            Assert.Equal(new[] { "Nodes", "Links" }, read.Tables.Cast<DataTable>().Select(t => t.TableName));
            // Both tables hold the same two rows, so comparing against the rows of Nodes also
            // checks the content of Links.
            Assert.Equal(Rows(_Table("Nodes")), Rows(read.Tables["Links"]));
        }

        [Fact]
        public void SqliteTablesNamedByTheConfigAreReadAndSaved()
        {
            var path = _File("data.sqlite");
            using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE Pipes (MUID TEXT, Diameter REAL); INSERT INTO Pipes VALUES ('A', 1.5), ('B', NULL); CREATE TABLE Other (X INTEGER);";
                command.ExecuteNonQuery();
            }
            // The .pfs next to the database names only Pipes, so the table Other is expected to be
            // skipped.
            File.WriteAllText(_File("data.pfs"), "[ODBCConfiguration]\n   TemplateFile = 'data.sqlite'\n   [Tables]\n      Table = 'Pipes'\n   EndSect\nEndSect\n");

            var read = new ODBCDataParser(path).ParseData();
            // Only values are compared, so the name passed to _Table does not matter.
            Assert.Equal(Rows(_Table("x")), Rows(Assert.Single(read.Tables.Cast<DataTable>())));

            var saved = _File("saved.sqlite");
            // This file has no .pfs beside it, yet both saved tables are expected back by name.
            new ODBCDataParser(saved).SaveData(Set(_Table("msm_Node"), _Table("msm_Link")));
            var back = new ODBCDataParser(saved).ParseData();
            Assert.Equal(Rows(_Table("x")), Rows(back.Tables["msm_Node"]));
            Assert.Equal(Rows(_Table("x")), Rows(back.Tables["msm_Link"]));
        }

        [Fact]
        public void XlsxDatabaseIsSavedFromTheTemplateAndReadBack()
        {
            var saved = _File("saved.xlsx");

            new ODBCDataParser(saved).SaveData(Set(_Table("msm_Node"), _Table("msm_Link")));
            var back = new ODBCDataParser(saved).ParseData();

            Assert.Equal(Rows(_Table("x")), Rows(back.Tables["msm_Link"]));
            // Diameter must come back typed as double, not as text.
            Assert.Equal(typeof(double), back.Tables["msm_Node"].Columns["Diameter"].DataType);
        }

        [Fact]
        public void OdbcErrorPaths()
        {
            // A missing file throws with the empty-source message instead of returning null as the
            // GIS parsers do.
            var missing = Assert.Throws<Exception>(() => new ODBCDataParser(_File("none.sqlite")).ParseData());
            Assert.Equal(Resources.DataParser_SourceFile_Empty, missing.Message);

            File.WriteAllText(_File("bad.sqlite"), "");
            // A config without a Tables section fails with the generic pfs read error.
            File.WriteAllText(_File("bad.pfs"), "[ODBCConfiguration]\n   TemplateFile = 'x'\n");
            Assert.Equal("Reading pfs config file error.", Assert.Throws<Exception>(() => new ODBCDataParser(_File("bad.sqlite")).ParseData()).Message);

            File.WriteAllText(_File("old.mdb"), "");
            // An .mdb file is rejected with a NotSupportedException that names the Access database
            // engine.
            Assert.Contains("Access database engine", Assert.Throws<NotSupportedException>(() => new ODBCDataParser(_File("old.mdb")).ParseData()).Message);

            // With the installation root pointed at the temp folder, the error is expected to
            // start with "Config file: ".
            _WithoutInstallationRoot(() =>
            {
                var parser = new ODBCDataParser(_File("bad.sqlite"));
                Assert.StartsWith("Config file: ", Assert.Throws<Exception>(() => parser.ParseData()).Message);
            });
        }

        /// <summary>
        /// The finally block clears the variable even when the action throws, so later tests see it
        /// unset. Setting it to null removes it from the process environment.
        /// </summary>
        private void _WithoutInstallationRoot(Action action)
        {
            Environment.SetEnvironmentVariable("AMELIA_INSTALLATION_ROOT", _dir);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("AMELIA_INSTALLATION_ROOT", null);
            }
        }

        private string _WriteExchangeFile()
        {
            var path = _File("network.xml");
            // M1 has an empty Depth, so the read checks that blanks come back as DBNull.
            new XDocument(new XElement("Network",
                new XElement("Manhole", new XElement("Id", "M1"), new XElement("GroundLevel", "10.5"), new XElement("Depth", ""), new XElement("Geometry", "POINT (1 2)")),
                new XElement("Manhole", new XElement("Id", "M2"), new XElement("GroundLevel", "11"), new XElement("Depth", "2.5"), new XElement("Geometry", "POINT (3 4)")),
                new XElement("Pipe", new XElement("Id", "P1"), new XElement("FromNode", "M1"), new XElement("ToNode", "M2"), new XElement("Diameter", "0.3"),
                    new XElement("Geometry", "LINESTRING (1 2, 3 4)")))).Save(path);
            return path;
        }

        [Fact]
        public void ExchangeFileRoundTripsTypedTables()
        {
            var path = _WriteExchangeFile();

            var ds = new XMLFileDataParser(path).ParseData();
            // Manhole elements land in the Manholes table and Pipe elements in Pipes. Numeric text
            // becomes double, so "11" reads as 11.0.
            var manholes = ds.Tables["Manholes"];
            Assert.Equal(new[] { typeof(string), typeof(double), typeof(double), typeof(string) }, manholes.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(new[] { new object[] { "M1", 10.5, DBNull.Value, "POINT (1 2)" }, new object[] { "M2", 11.0, 2.5, "POINT (3 4)" } }, Rows(manholes));
            Assert.Equal(new object[] { "P1", "M1", "M2", 0.3, "LINESTRING (1 2, 3 4)" }, ds.Tables["Pipes"].Rows[0].ItemArray);

            var copy = _File("copy.xml");
            // Saving the parsed set and reading it again must give the same rows for both tables.
            new XMLFileDataParser(copy).SaveData(ds);
            var back = new XMLFileDataParser(copy).ParseData();
            Assert.Equal(Rows(manholes), Rows(back.Tables["Manholes"]));
            Assert.Equal(Rows(ds.Tables["Pipes"]), Rows(back.Tables["Pipes"]));
        }

        [Fact]
        public void ExchangeFileErrorPaths()
        {
            Assert.Equal(Resources.DataParser_SourceFile_Empty, Assert.Throws<Exception>(() => new XMLFileDataParser(_File("none.xml")).ParseData()).Message);

            var path = _WriteExchangeFile();
            // A .pfs holding only the section header fails with the generic config read error.
            File.WriteAllText(_File("network.pfs"), "[IsybauConfiguration]\n");
            Assert.Equal("Reading pfs config file error.", Assert.Throws<Exception>(() => new XMLFileDataParser(path).ParseData()).Message);

            _WithoutInstallationRoot(() =>
            {
                // With the side .pfs gone, the expected message names a config path under the
                // installation root, which points at the temp folder where no such file exists.
                File.Delete(_File("network.pfs"));
                var parser = new XMLFileDataParser(path);
                Assert.Equal(string.Format(Resources.DataParser_ConfigFile_Cannot_Found, Path.Combine(_dir, "MIKE Zero", "Templates", "MIKE URBAN", "IsybauConfig.pfs")),
                    Assert.Throws<Exception>(() => parser.ParseData()).Message);
            });
        }
    }
}
