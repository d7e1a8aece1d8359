/*
 * Runs one mapping from a source to a target and returns 2 on wrong usage, 1 when validation fails
 * and 0 after a conversion. It reads the mapping list from XML and opens the source and target
 * through _Open, which picks a model database or a file parser by the location's form. It then
 * builds an Update converter, validates before converting, and counts TableDataImporting events
 * per source table. It saves a DataSet target back through the parser that matches its extension.
 * Both data objects are disposed in the finally block whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using LANNOLOR.Amelia.DataModule.Services.DataTables;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser;
using LANNOLOR.Amelia.Tools.ImportUI.Data;

namespace ImportExample
{
    /// <summary>
    /// Runs a mapping from a data file or model database into a model database or another file:
    /// ImportExample &lt;source&gt; &lt;mapping.xml&gt; &lt;target&gt;, where source and target are a data
    /// file or model:&lt;path&gt;, and mapping.xml is a List&lt;TableFieldsDefinition&gt; as XmlSerializer
    /// writes it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: ImportExample <source> <mapping.xml> <target>");
                return 2;
            }
            List<TableFieldsDefinition> mappings;
            using (var reader = File.OpenRead(args[1]))
            {
                // The XML root must be the serialized List<TableFieldsDefinition> itself; a file
                // of any other shape makes Deserialize throw before anything is opened.
                mappings = (List<TableFieldsDefinition>)new XmlSerializer(typeof(List<TableFieldsDefinition>)).Deserialize(reader);
            }
            var source = new ADataSet { Data = _Open(args[0]) };
            // Only a model target is opened; a file target starts as an empty DataSet, so an
            // existing target file is never read in.
            var target = new ADataSet { Data = args[2].StartsWith("model:") ? _Open(args[2]) : new DataSet() };
            try
            {
                var converter = Converter.CreateConvert(mappings, TransferMode.Update);
                // Messages are printed whether or not validation passes, so a failing run still
                // shows its reasons before returning 1.
                var ok = converter.Validation(source, target, out var messages);
                foreach (var message in messages)
                    Console.WriteLine($"{message.Priority}: {message.Message}");
                if (!ok)
                    return 1;
                var handled = new Dictionary<string, int>();
                // GetValueOrDefault yields 0 for a table not yet seen, so three events from
                // "Pipes" print "Pipes: 3 rows handled".
                converter.TableDataImporting += (s, e) =>
                    handled[e.SrcTableName] = handled.GetValueOrDefault(e.SrcTableName) + 1;
                converter.Convert(source, target);
                foreach (var table in handled)
                    Console.WriteLine($"{table.Key}: {table.Value} rows handled");
                // Holds only for a file target, whose DataSet is written through the parser chosen
                // by the target's extension.
                if (target.Data is DataSet ds)
                    _Parser(args[2]).SaveData(ds);
                return 0;
            }
            finally
            {
                (source.Data as IDisposable)?.Dispose();
                (target.Data as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Opens model:&lt;path&gt; as a model database, or reads a data file through its parser.
        /// </summary>
        private static object _Open(string location)
        {
            // The prefix is case-sensitive: "model:c.sqlite" opens c.sqlite as a model database,
            // while "c.sqlite" alone goes to the ODBC parser.
            if (location.StartsWith("model:"))
                return new ModelDatabase(location.Substring("model:".Length));
            // A parser that yields no data turns into FileNotFoundException rather than a null
            // source.
            return _Parser(location).ParseData() ?? throw new FileNotFoundException("No data in " + location);
        }

        private static IEngineDataParser _Parser(string path)
        {
            // The extension is lower-cased, so "A.SHP" and "a.shp" both reach the shape parser; a
            // path with no extension falls to the default.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".shp": return new ShapeFileDataParser(path, null);
                case ".xlsx": return new SpreadsheetParser(path);
                case ".xml": return new XMLFileDataParser(path);
                case ".gdb": return new GeoDatabaseDataParser(path);
                case ".dwg":
                case ".dxf": return new DwgDataParser(path);
                case ".sqlite":
                case ".mdb": return new ODBCDataParser(path);
                default: throw new NotSupportedException("No parser for " + path);
            }
        }
    }
}
