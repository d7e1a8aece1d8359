// Stand-in for the host's model database (filled by the import issue).
using System;
using System.Collections.Generic;
using LANNOLOR.Amelia.DataModule.Interface.Services;

namespace LANNOLOR.Amelia.DataModule.Services.DataSource
{
    public class BaseDataSource
    {
        public IScenarioManager ScenarioManager => throw new NotImplementedException();
        public int ExecuteSqlNonQuery(string sql, Dictionary<string, object> parameters = null) => throw new NotImplementedException();
        public string GetWKBColumnName() => throw new NotImplementedException();
        public void UpdateStringsWhere(string table, string field, string value, string condition, object undoGroup) => throw new NotImplementedException();
        public Dictionary<string, byte[]> GetMuidGeometriesWhereAndOrdered(string table, string where, string orderBy, bool ascending, object undoGroup = null) => throw new NotImplementedException();
        public List<string> GetMUIDsForAllAlternatives(string table) => throw new NotImplementedException();
        public Dictionary<string, int?> GetMuidIntFieldsWhereAndOrdered(string table, string field, string where, string orderBy, bool ascending) => throw new NotImplementedException();
        public void MultiDelete(string table, List<IMUData> rows, object undoGroup) => throw new NotImplementedException();
        public void SetValues(string table, string muid, Dictionary<string, object> values) => throw new NotImplementedException();
        public static string BuildWhereInContent(string column, List<string> values, bool negate) => throw new NotImplementedException();
    }
}

namespace LANNOLOR.Amelia.DataModule.Services.DataTables
{
    public class ModelTable
    {
    }
}
