// Stand-in for the host application's data-module interfaces, which are not here: the model
// database's table container, tables, columns, scenarios and command records, with the members
// the engine calls. ModelDatabase.cs implements them over SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using LANNOLOR.Amelia.DataModule.Interface.EventArgs;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.Infrastructure.Interface.Enum;
using LANNOLOR.Amelia.SharedComponents;

namespace LANNOLOR.Amelia.Infrastructure.Interface.Enum
{
    /// <summary>
    /// The status code types of m_StatusCode.
    /// </summary>
    public enum StatusCodeTypeEnum
    {
        General = 0,
        Geometry = 1
    }
}

namespace LANNOLOR.Amelia.DataModule.Interface.EventArgs
{
    /// <summary>
    /// The kind of a recorded database command.
    /// </summary>
    public enum DbAction
    {
        Insert,
        Delete,
        Set,
        SetGeometry
    }

    /// <summary>
    /// One recorded database command: its action, row, field and value.
    /// </summary>
    public class CommandResultInfo
    {
        public CommandResultInfo(DbAction action, string muid, string field, object value)
        {
            Action = action;
            Muid = muid;
            Field = field;
            Value = value;
        }

        public DbAction Action { get; }

        public string Muid { get; }

        public string Field { get; }

        public object Value { get; }
    }
}

namespace LANNOLOR.Amelia.DataModule.Interface.Services
{
    /// <summary>
    /// A row's identity: its MUID and alternative.
    /// </summary>
    public interface IMUData
    {
        string MUID { get; }

        int AltID { get; }
    }

    /// <summary>
    /// How CreateConnectivity finds the nodes of a link.
    /// </summary>
    public enum ConnectivityUpdateAction
    {
        DoNothing,
        UsingGlobal,
        UsingNodeId,
        UsingNodeId1
    }

    /// <summary>
    /// A scenario of the model.
    /// </summary>
    public interface IScenario
    {
        string Name { get; }
    }

    public interface IScenarioManager
    {
        IScenario ActiveScenario { get; }

        void ForceSyncCurScenarioStatus(Dictionary<string, List<CommandResultInfo>> commands);
    }

    public interface IUndoRedoManager
    {
        void ClearUndoRedoBuffer();
    }

    /// <summary>
    /// The model database: its tables, domains and data source.
    /// </summary>
    public interface IDataTableContainer
    {
        IMUTable this[string tableName] { get; }

        IMUTable GetCSTable(string tableName);

        Dictionary<int, string> GetDomain(string tableName, string column);

        BaseDataSource DataSource { get; }

        IUndoRedoManager UndoRedoManager { get; }
    }

    /// <summary>
    /// A model table.
    /// </summary>
    public interface IMUTable
    {
        string TableName { get; }

        ColumnDefinitionCollection Columns { get; }

        IDataTableContainer DataTables { get; }

        List<string> GetMUIDs();

        List<string> GetMUIDs(string field, string value);

        string GetDomainValueFromName(string field, string name);

        bool DataValueValidating(string muid, string field, object value, out string error);

        IMUData CreateRowData(string muid);

        string CreateUniqueMuid();

        void Insert(IMUData data, object undoGroup, bool isBatch);

        void SetValue(string muid, string field, object value);

        void SetValues(string muid, Dictionary<string, object> values, bool isBatch);

        Dictionary<string, List<object>> GetMuidAndFieldsWhereOrder(List<string> fields, string where = null);
    }

    public interface IMUGeomTable : IMUTable
    {
        void SetGeometry(string muid, List<Point2D> points);
    }

    public interface IMSMNodeTable : IMUGeomTable
    {
        IMUData CreateRowData(List<Point2D> points, string muid);
    }

    public interface IMUFromToNodesTable : IMUGeomTable
    {
        bool CreateConnectivity(string muid, double tolerance, ConnectivityUpdateAction action);

        void UpdateGeoFromConnection(string muid);
    }

    public interface IMStatusCode : IMUTable
    {
        void UpdateStatusCodeCache();

        string GetStatusCodeName(int type, int code);

        int? GetStatusCodeFromName(int type, string name);

        Dictionary<int, string> GetStatusCodesByType(StatusCodeTypeEnum type, bool includeEmpty);
    }

    /// <summary>
    /// A column of a model table, as the column catalogue describes it.
    /// </summary>
    public class ColumnDefinition
    {
        public string Field { get; set; }

        public DbType DbType { get; set; }

        public string Category { get; set; }

        public bool IsDomain { get; set; }

        public int StatusCodeType { get; set; } = -1;

        public bool IsDerived { get; set; }

        public bool IsHiddenColumn { get; set; }
    }

    /// <summary>
    /// The columns of a model table, by position and by name.
    /// </summary>
    public class ColumnDefinitionCollection
    {
        private readonly List<ColumnDefinition> _columns;

        public ColumnDefinitionCollection(List<ColumnDefinition> columns)
        {
            _columns = columns;
        }

        public int Count => _columns.Count;

        public ColumnDefinition this[int index] => _columns[index];

        /// <summary>
        /// The column of that name, or null.
        /// </summary>
        public ColumnDefinition this[string field]
        {
            get
            {
                var i = GetIndex(field);
                return i == -1 ? null : _columns[i];
            }
        }

        /// <summary>
        /// The position of the named column, -1 for an unknown name.
        /// </summary>
        public int GetIndex(string field)
        {
            return _columns.FindIndex(c => string.Equals(c.Field, field, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Maps DbType to System.Type and back.
    /// </summary>
    public static class DbAndSystemTypeConvertor
    {
        private static readonly Dictionary<DbType, Type> _types = new Dictionary<DbType, Type>
        {
            { DbType.String, typeof(string) },
            { DbType.Int32, typeof(int) },
            { DbType.Int64, typeof(long) },
            { DbType.Int16, typeof(short) },
            { DbType.Double, typeof(double) },
            { DbType.Single, typeof(float) },
            { DbType.Decimal, typeof(decimal) },
            { DbType.Boolean, typeof(bool) },
            { DbType.DateTime, typeof(DateTime) },
            { DbType.Binary, typeof(byte[]) },
            { DbType.Guid, typeof(Guid) },
            { DbType.Object, typeof(object) }
        };

        public static Type DbType2SystemType(DbType dbType)
        {
            return _types.TryGetValue(dbType, out var type) ? type : typeof(object);
        }

        public static DbType SystemType2DbType(Type type)
        {
            foreach (var pair in _types)
            {
                if (pair.Value == type)
                    return pair.Key;
            }
            return DbType.Object;
        }
    }
}

