// Stand-in for the host application's model database, which is not here: a SQLite file
// (Microsoft.Data.Sqlite) opened by path and created from ModelSchema.sql when new. BaseDataSource
// runs the SQL, ModelDatabase is the table container, and the table classes implement the engine's
// table interfaces. Rows carry an altid; every per-table query sees the active scenario's
// alternative only, except GetMUIDsForAllAlternatives.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LANNOLOR.Amelia.DataModule.Interface.EventArgs;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Infrastructure.Interface.Enum;
using LANNOLOR.Amelia.SharedComponents;
using Microsoft.Data.Sqlite;

namespace LANNOLOR.Amelia.DataModule.Services.DataSource
{
    /// <summary>
    /// A scenario and the alternative its rows carry.
    /// </summary>
    public class Scenario : IScenario
    {
        public Scenario(string name, int altId)
        {
            Name = name;
            AltID = altId;
        }

        public string Name { get; }

        public int AltID { get; }
    }

    /// <summary>
    /// Holds the active scenario and keeps the last commands it was asked to sync.
    /// </summary>
    public class ScenarioManager : IScenarioManager
    {
        public ScenarioManager(Scenario activeScenario)
        {
            ActiveScenario = activeScenario;
        }

        public IScenario ActiveScenario { get; }

        public Dictionary<string, List<CommandResultInfo>> LastSyncedCommands { get; private set; }

        public void ForceSyncCurScenarioStatus(Dictionary<string, List<CommandResultInfo>> commands)
        {
            LastSyncedCommands = new Dictionary<string, List<CommandResultInfo>>(commands);
        }
    }

    /// <summary>
    /// The model database's SQL access over one open SQLite connection.
    /// </summary>
    public class BaseDataSource : IDisposable
    {
        private static long _whereCounter;
        private static readonly ConcurrentDictionary<string, string> _whereValues = new ConcurrentDictionary<string, string>();
        private readonly SqliteConnection _connection;

        public BaseDataSource(string path)
        {
            var isNew = !File.Exists(path);
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            _connection.Open();
            if (isNew)
            {
                using (var reader = new StreamReader(typeof(BaseDataSource).Assembly.GetManifestResourceStream("ModelSchema.sql")))
                {
                    ExecuteSqlNonQuery(reader.ReadToEnd());
                }
            }
            var active = Query("SELECT Name, AltID FROM m_Scenario WHERE Active = 1", null,
                r => new Scenario(r.GetString(0), r.GetInt32(1))).First();
            ScenarioManager = new ScenarioManager(active);
        }

        public IScenarioManager ScenarioManager { get; }

        /// <summary>
        /// The commands written since the undo buffer was last cleared.
        /// </summary>
        public List<CommandResultInfo> UndoList { get; } = new List<CommandResultInfo>();

        internal int ActiveAltId => ((Scenario)ScenarioManager.ActiveScenario).AltID;

        /// <summary>
        /// Runs the SQL as it is given.
        /// </summary>
        public int ExecuteSqlNonQuery(string sql, Dictionary<string, object> parameters = null)
        {
            using (var command = _Command(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public string GetWKBColumnName()
        {
            return "Geometry";
        }

        /// <summary>
        /// Sets field to value in the rows that meet condition, given as "column=value" with the value
        /// unquoted.
        /// </summary>
        public void UpdateStringsWhere(string table, string field, string value, string condition, object undoGroup)
        {
            var i = condition.IndexOf('=');
            ExecuteSqlNonQuery($"UPDATE {Quote(table)} SET {Quote(field)} = @value WHERE {Quote(condition.Substring(0, i).Trim())} = @condition AND altid = @altid",
                new Dictionary<string, object> { { "@value", value }, { "@condition", condition.Substring(i + 1) }, { "@altid", ActiveAltId } });
        }

        /// <summary>
        /// The WKB geometry of each row, null where a row has none.
        /// </summary>
        public Dictionary<string, byte[]> GetMuidGeometriesWhereAndOrdered(string table, string where, string orderBy, bool ascending, object undoGroup = null)
        {
            var sql = $"SELECT MUID, {Quote(GetWKBColumnName())} FROM {Quote(table)} WHERE {_Where(where)} ORDER BY {orderBy ?? "rowid"} {(ascending ? "ASC" : "DESC")}";
            return Query(sql, _AltParameter(), r => (r.GetString(0), r.IsDBNull(1) ? null : (byte[])r[1])).ToDictionary(p => p.Item1, p => p.Item2);
        }

        public List<string> GetMUIDsForAllAlternatives(string table)
        {
            return Query($"SELECT DISTINCT MUID FROM {Quote(table)}", null, r => r.GetString(0));
        }

        public Dictionary<string, int?> GetMuidIntFieldsWhereAndOrdered(string table, string field, string where, string orderBy, bool ascending)
        {
            var sql = $"SELECT MUID, {Quote(field)} FROM {Quote(table)} WHERE {_Where(where)} ORDER BY {orderBy ?? "rowid"} {(ascending ? "ASC" : "DESC")}";
            return Query(sql, _AltParameter(), r => (r.GetString(0), r.IsDBNull(1) ? (int?)null : r.GetInt32(1))).ToDictionary(p => p.Item1, p => p.Item2);
        }

        public void MultiDelete(string table, List<IMUData> rows, object undoGroup)
        {
            foreach (var row in rows)
            {
                ExecuteSqlNonQuery($"DELETE FROM {Quote(table)} WHERE MUID = @muid AND altid = @altid",
                    new Dictionary<string, object> { { "@muid", row.MUID }, { "@altid", row.AltID } });
                UndoList.Add(new CommandResultInfo(DbAction.Delete, row.MUID, null, null));
            }
        }

        public void SetValues(string table, string muid, Dictionary<string, object> values)
        {
            if (values.Count == 0)
                return;
            var parameters = _AltParameter();
            parameters.Add("@muid", muid);
            var sets = values.Keys.Select((field, i) => $"{Quote(field)} = @p{i}").ToList();
            var index = 0;
            foreach (var value in values.Values)
                parameters.Add("@p" + index++, value);
            ExecuteSqlNonQuery($"UPDATE {Quote(table)} SET {string.Join(", ", sets)} WHERE MUID = @muid AND altid = @altid", parameters);
            UndoList.AddRange(values.Select(v => new CommandResultInfo(DbAction.Set, muid, v.Key, v.Value)));
        }

        /// <summary>
        /// Builds "column IN (...)" for a where clause; the values travel as parameters that this data
        /// source binds when it runs the clause.
        /// </summary>
        public static string BuildWhereInContent(string column, List<string> values, bool negate)
        {
            var id = Interlocked.Increment(ref _whereCounter);
            var names = values.Select((v, i) => $"@w{id}_{i}").ToList();
            for (var i = 0; i < values.Count; i++)
                _whereValues[names[i]] = values[i];
            return $"{Quote(column)} {(negate ? "NOT IN" : "IN")} ({string.Join(", ", names)})";
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        internal static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        internal List<T> Query<T>(string sql, Dictionary<string, object> parameters, Func<SqliteDataReader, T> read)
        {
            var result = new List<T>();
            using (var command = _Command(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    result.Add(read(reader));
            }
            return result;
        }

        internal List<string> GetMuids(string table, string where, Dictionary<string, object> parameters)
        {
            var all = _AltParameter();
            foreach (var p in parameters ?? new Dictionary<string, object>())
                all.Add(p.Key, p.Value);
            return Query($"SELECT MUID FROM {Quote(table)} WHERE {_Where(where)} ORDER BY rowid", all, r => r.GetString(0));
        }

        internal Dictionary<string, List<object>> GetRows(string table, List<string> fields, string where)
        {
            var columns = string.Join("", fields.Select(f => ", " + Quote(f)));
            return Query($"SELECT MUID{columns} FROM {Quote(table)} WHERE {_Where(where)} ORDER BY rowid", _AltParameter(),
                r => (r.GetString(0), Enumerable.Range(1, fields.Count).Select(i => r.IsDBNull(i) ? DBNull.Value : r.GetValue(i)).ToList()))
                .ToDictionary(p => p.Item1, p => p.Item2);
        }

        internal void Insert(string table, string muid, int altId, byte[] geometry)
        {
            ExecuteSqlNonQuery($"INSERT INTO {Quote(table)} (MUID, altid, {Quote(GetWKBColumnName())}) VALUES (@muid, @altid, @geometry)",
                new Dictionary<string, object> { { "@muid", muid }, { "@altid", altId }, { "@geometry", geometry } });
            UndoList.Add(new CommandResultInfo(DbAction.Insert, muid, null, null));
        }

        internal void SetGeometry(string table, string muid, byte[] geometry)
        {
            SetValues(table, muid, new Dictionary<string, object> { { GetWKBColumnName(), geometry } });
        }

        private string _Where(string where)
        {
            return string.IsNullOrEmpty(where) ? "altid = @altid" : $"altid = @altid AND ({where})";
        }

        private Dictionary<string, object> _AltParameter()
        {
            return new Dictionary<string, object> { { "@altid", ActiveAltId } };
        }

        private SqliteCommand _Command(string sql, Dictionary<string, object> parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            foreach (var p in parameters ?? new Dictionary<string, object>())
                command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            foreach (Match m in Regex.Matches(sql, @"@w\d+_\d+"))
            {
                if (!command.Parameters.Contains(m.Value) && _whereValues.TryGetValue(m.Value, out var value))
                    command.Parameters.AddWithValue(m.Value, value);
            }
            return command;
        }
    }
}

namespace LANNOLOR.Amelia.DataModule.Services.DataTables
{
    using LANNOLOR.Amelia.DataModule.Services.DataSource;

    /// <summary>
    /// Clears the data source's undo list.
    /// </summary>
    public class UndoRedoManager : IUndoRedoManager
    {
        private readonly BaseDataSource _dataSource;

        public UndoRedoManager(BaseDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public void ClearUndoRedoBuffer()
        {
            _dataSource.UndoList.Clear();
        }
    }

    /// <summary>
    /// The model database: the tables its catalogue lists, over a SQLite file.
    /// </summary>
    public class ModelDatabase : IDataTableContainer, IDisposable
    {
        private readonly Dictionary<string, ModelTable> _tables = new Dictionary<string, ModelTable>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(string, string), string> _domains = new Dictionary<(string, string), string>();

        public ModelDatabase(string path)
        {
            DataSource = new BaseDataSource(path);
            UndoRedoManager = new UndoRedoManager(DataSource);
            var columns = DataSource.Query(
                "SELECT TableName, Field, DbType, Category, Domain, StatusCodeType, IsDerived, IsHidden FROM m_ColumnCatalogue ORDER BY TableName, Position", null,
                r =>
                {
                    if (!r.IsDBNull(4))
                        _domains[(r.GetString(0), r.GetString(1))] = r.GetString(4);
                    return (Table: r.GetString(0), Column: new ColumnDefinition
                    {
                        Field = r.GetString(1),
                        DbType = (DbType)Enum.Parse(typeof(DbType), r.GetString(2)),
                        Category = r.IsDBNull(3) ? null : r.GetString(3),
                        IsDomain = !r.IsDBNull(4),
                        StatusCodeType = r.GetInt32(5),
                        IsDerived = r.GetBoolean(6),
                        IsHiddenColumn = r.GetBoolean(7)
                    });
                });
            foreach (var (name, kind, geometryType) in DataSource.Query("SELECT TableName, Kind, GeometryType FROM m_TableCatalogue", null,
                r => (r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2))))
            {
                var definitions = new ColumnDefinitionCollection(columns.Where(c => c.Table == name).Select(c => c.Column).ToList());
                switch (kind)
                {
                    case "Node": _tables[name] = new NodeTable(this, name, definitions, geometryType); break;
                    case "Link": _tables[name] = new LinkTable(this, name, definitions, geometryType); break;
                    case "Geometry": _tables[name] = new GeomTable(this, name, definitions, geometryType); break;
                    case "StatusCode": _tables[name] = new StatusCodeTable(this, name, definitions); break;
                    default: _tables[name] = new ModelTable(this, name, definitions); break;
                }
            }
        }

        public IMUTable this[string tableName] => GetCSTable(tableName);

        public BaseDataSource DataSource { get; }

        public IUndoRedoManager UndoRedoManager { get; }

        public IMUTable GetCSTable(string tableName)
        {
            return tableName != null && _tables.TryGetValue(tableName, out var table) ? table : null;
        }

        /// <summary>
        /// The domain values (key, name) of a column; empty for a column without a domain.
        /// </summary>
        public Dictionary<int, string> GetDomain(string tableName, string column)
        {
            var key = _domains.Keys.FirstOrDefault(k => string.Equals(k.Item1, tableName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(k.Item2, column, StringComparison.OrdinalIgnoreCase));
            if (key.Item1 == null)
                return new Dictionary<int, string>();
            return DataSource.Query("SELECT Key, Name FROM m_Domain WHERE Domain = @domain ORDER BY Key",
                new Dictionary<string, object> { { "@domain", _domains[key] } }, r => (r.GetInt32(0), r.GetString(1))).ToDictionary(p => p.Item1, p => p.Item2);
        }

        public void Dispose()
        {
            DataSource.Dispose();
        }
    }

    /// <summary>
    /// A row's identity, and for a node the point it is created at.
    /// </summary>
    public class ModelRowData : IMUData
    {
        public ModelRowData(string muid, int altId)
        {
            MUID = muid;
            AltID = altId;
        }

        public string MUID { get; }

        public int AltID { get; }

        public List<Point2D> Geometry { get; set; }
    }

    /// <summary>
    /// A model table.
    /// </summary>
    public class ModelTable : IMUTable
    {
        private readonly ModelDatabase _database;

        internal ModelTable(ModelDatabase database, string tableName, ColumnDefinitionCollection columns, string geometryType = null)
        {
            _database = database;
            TableName = tableName;
            Columns = columns;
            GeometryType = geometryType;
        }

        public string TableName { get; }

        public ColumnDefinitionCollection Columns { get; }

        public IDataTableContainer DataTables => _database;

        internal string GeometryType { get; }

        protected BaseDataSource Source => _database.DataSource;

        public List<string> GetMUIDs()
        {
            return Source.GetMuids(TableName, null, null);
        }

        public List<string> GetMUIDs(string field, string value)
        {
            if (Columns.GetIndex(field) == -1)
                return new List<string>();
            return Source.GetMuids(TableName, BaseDataSource.Quote(field) + " = @value", new Dictionary<string, object> { { "@value", value } });
        }

        public string GetDomainValueFromName(string field, string name)
        {
            var match = _database.GetDomain(TableName, field).Where(d => string.Equals(d.Value, name, StringComparison.OrdinalIgnoreCase)).ToList();
            return match.Count == 0 ? null : match[0].Key.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks a value against the column: its type, its domain (key or name) and its status codes.
        /// Null and empty values are valid.
        /// </summary>
        public bool DataValueValidating(string muid, string field, object value, out string error)
        {
            error = null;
            var column = Columns[field];
            if (column == null)
            {
                error = $"Column '{field}' does not exist in table '{TableName}'.";
                return false;
            }
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value == null || value == DBNull.Value || text.Length == 0)
                return true;
            bool valid;
            switch (column.DbType)
            {
                case DbType.Int16:
                case DbType.Int32:
                case DbType.Int64:
                    if (column.IsDomain)
                        valid = int.TryParse(text, out var key) ? _database.GetDomain(TableName, field).ContainsKey(key) : GetDomainValueFromName(field, text) != null;
                    else if (column.StatusCodeType != -1)
                    {
                        var statusCodes = (IMStatusCode)_database.GetCSTable("m_StatusCode");
                        valid = int.TryParse(text, out var code)
                            ? statusCodes.GetStatusCodeName(column.StatusCodeType, code) != null
                            : statusCodes.GetStatusCodeFromName(column.StatusCodeType, text) != null;
                    }
                    else
                        valid = long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
                    break;
                case DbType.Double:
                case DbType.Single:
                case DbType.Decimal:
                    valid = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                    break;
                case DbType.DateTime:
                    valid = value is DateTime || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
                    break;
                default:
                    valid = true;
                    break;
            }
            if (!valid)
                error = $"Value '{text}' is not valid for column '{field}' ({column.DbType}) of table '{TableName}'.";
            return valid;
        }

        public IMUData CreateRowData(string muid)
        {
            return new ModelRowData(muid ?? CreateUniqueMuid(), Source.ActiveAltId);
        }

        /// <summary>
        /// A MUID that no alternative of the table uses yet.
        /// </summary>
        public string CreateUniqueMuid()
        {
            var used = new HashSet<string>(Source.GetMUIDsForAllAlternatives(TableName));
            var n = used.Count + 1;
            while (used.Contains($"{TableName}_{n}"))
                n++;
            return $"{TableName}_{n}";
        }

        public void Insert(IMUData data, object undoGroup, bool isBatch)
        {
            Source.Insert(TableName, data.MUID, data.AltID, GeoAPIHelper.GetWKBFromPoints((data as ModelRowData)?.Geometry, GeometryType));
        }

        public void SetValue(string muid, string field, object value)
        {
            SetValues(muid, new Dictionary<string, object> { { field, value } }, true);
        }

        public void SetValues(string muid, Dictionary<string, object> values, bool isBatch)
        {
            Source.SetValues(TableName, muid, values);
        }

        /// <summary>
        /// The values of the fields for each row, typed as the columns' DbType says, DBNull where empty.
        /// </summary>
        public Dictionary<string, List<object>> GetMuidAndFieldsWhereOrder(List<string> fields, string where = null)
        {
            var rows = Source.GetRows(TableName, fields, where);
            foreach (var values in rows.Values)
            {
                for (var i = 0; i < fields.Count; i++)
                {
                    var column = Columns[fields[i]];
                    if (column != null && values[i] != DBNull.Value)
                        values[i] = Convert.ChangeType(values[i], DbAndSystemTypeConvertor.DbType2SystemType(column.DbType), CultureInfo.InvariantCulture);
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// A model table with a geometry of GeometryType per row.
    /// </summary>
    public class GeomTable : ModelTable, IMUGeomTable
    {
        internal GeomTable(ModelDatabase database, string tableName, ColumnDefinitionCollection columns, string geometryType)
            : base(database, tableName, columns, geometryType)
        {
        }

        /// <summary>
        /// Sets the row's geometry from its points; no points clears it.
        /// </summary>
        public virtual void SetGeometry(string muid, List<Point2D> points)
        {
            Source.SetGeometry(TableName, muid, GeoAPIHelper.GetWKBFromPoints(points, GeometryType));
        }

        internal Dictionary<string, Point2D> GetPoints()
        {
            return Source.GetMuidGeometriesWhereAndOrdered(TableName, null, null, true)
                .Where(g => g.Value != null).ToDictionary(g => g.Key, g => GeoAPIHelper.GetPointFromWKB(g.Value));
        }
    }

    /// <summary>
    /// The node table: point geometries.
    /// </summary>
    public class NodeTable : GeomTable, IMSMNodeTable
    {
        internal NodeTable(ModelDatabase database, string tableName, ColumnDefinitionCollection columns, string geometryType)
            : base(database, tableName, columns, geometryType)
        {
        }

        public IMUData CreateRowData(List<Point2D> points, string muid)
        {
            return new ModelRowData(muid ?? CreateUniqueMuid(), Source.ActiveAltId) { Geometry = points };
        }
    }

    /// <summary>
    /// A link table: lines from the node _FromNodeID to the node _ToNodeID, with a derived Length.
    /// </summary>
    public class LinkTable : GeomTable, IMUFromToNodesTable
    {
        internal LinkTable(ModelDatabase database, string tableName, ColumnDefinitionCollection columns, string geometryType)
            : base(database, tableName, columns, geometryType)
        {
        }

        public override void SetGeometry(string muid, List<Point2D> points)
        {
            base.SetGeometry(muid, points);
            double length = 0;
            for (var i = 1; i < points.Count; i++)
                length += System.Math.Sqrt(System.Math.Pow(points[i].X - points[i - 1].X, 2) + System.Math.Pow(points[i].Y - points[i - 1].Y, 2));
            SetValue(muid, "Length", points.Count > 1 ? (object)length : DBNull.Value);
        }

        /// <summary>
        /// Connects each unset end of the link to the nearest node within the tolerance. Returns true
        /// when an end stays unconnected.
        /// </summary>
        public bool CreateConnectivity(string muid, double tolerance, ConnectivityUpdateAction action)
        {
            var where = BaseDataSource.BuildWhereInContent("MUID", new List<string> { muid }, false);
            var link = GetMuidAndFieldsWhereOrder(new List<string> { "_FromNodeID", "_ToNodeID" }, where);
            var geometry = Source.GetMuidGeometriesWhereAndOrdered(TableName, where, null, true);
            if (!link.TryGetValue(muid, out var ends) || geometry[muid] == null)
                return true;
            var points = GeoAPIHelper.GetGeometryFromWKB(geometry[muid]);
            var nodes = ((NodeTable)DataTables.GetCSTable("msm_Node")).GetPoints();
            var unconnected = false;
            for (var end = 0; end < 2; end++)
            {
                if (ends[end] is string id && id.Length > 0)
                    continue;
                var point = end == 0 ? points[0] : points[points.Count - 1];
                var nearest = nodes.Select(n => (n.Key, Distance: System.Math.Sqrt(System.Math.Pow(n.Value.X - point.X, 2) + System.Math.Pow(n.Value.Y - point.Y, 2))))
                    .Where(n => n.Distance <= tolerance).OrderBy(n => n.Distance).FirstOrDefault();
                if (nearest.Key == null)
                    unconnected = true;
                else
                    SetValue(muid, end == 0 ? "_FromNodeID" : "_ToNodeID", nearest.Key);
            }
            return unconnected;
        }

        /// <summary>
        /// Redraws the link as a straight line between its connected nodes.
        /// </summary>
        public void UpdateGeoFromConnection(string muid)
        {
            var where = BaseDataSource.BuildWhereInContent("MUID", new List<string> { muid }, false);
            var ends = GetMuidAndFieldsWhereOrder(new List<string> { "_FromNodeID", "_ToNodeID" }, where).TryGetValue(muid, out var e) ? e : null;
            var nodes = ((NodeTable)DataTables.GetCSTable("msm_Node")).GetPoints();
            if (ends != null && ends[0] is string from && ends[1] is string to && nodes.ContainsKey(from) && nodes.ContainsKey(to))
                SetGeometry(muid, new List<Point2D> { nodes[from], nodes[to] });
        }
    }

    /// <summary>
    /// The status code table: a name per (status code type, code).
    /// </summary>
    public class StatusCodeTable : ModelTable, IMStatusCode
    {
        private List<(int Type, int Code, string Name)> _cache;

        internal StatusCodeTable(ModelDatabase database, string tableName, ColumnDefinitionCollection columns)
            : base(database, tableName, columns)
        {
        }

        public void UpdateStatusCodeCache()
        {
            _cache = GetMuidAndFieldsWhereOrder(new List<string> { "StatusType", "Code", "Name" }).Values
                .Where(v => v[0] is int && v[1] is int)
                .Select(v => ((int)v[0], (int)v[1], v[2] as string)).ToList();
        }

        public string GetStatusCodeName(int type, int code)
        {
            return _Codes().FirstOrDefault(c => c.Type == type && c.Code == code).Name;
        }

        public int? GetStatusCodeFromName(int type, string name)
        {
            var match = _Codes().Where(c => c.Type == type && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            return match.Count == 0 ? (int?)null : match[0].Code;
        }

        public Dictionary<int, string> GetStatusCodesByType(StatusCodeTypeEnum type, bool includeEmpty)
        {
            return _Codes().Where(c => c.Type == (int)type).ToDictionary(c => c.Code, c => c.Name);
        }

        private List<(int Type, int Code, string Name)> _Codes()
        {
            if (_cache == null)
                UpdateStatusCodeCache();
            return _cache;
        }
    }
}
