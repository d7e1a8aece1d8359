/*
 * Holds either an ADO.NET DataSet (a new empty one by default) or any other object assigned
 * through Data, and hands out tables as ADataTable wrappers. Lookup by name works on a DataSet or
 * an IDataTableContainer, but adding works only on a DataSet.
 */
using System.Data;
using LANNOLOR.Amelia.DataModule.Interface.Services;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public class ADataSet
    {
        public object Data
        {
            get { return _dataSet;}
            set { _dataSet = value; }
        }

        public ADataTable GetDataTable(string tableName)
        {
            if (_dataSet is DataSet)
            {
                var ds = _dataSet as DataSet;
                if (ds.Tables.Contains(tableName))
                {
                    // Each call builds a fresh wrapper, which re-wraps every row of the table.
                    return new ADataTable(ds.Tables[tableName]);
                }
            }
            else if (_dataSet is IDataTableContainer)
            {
                var ds = (IDataTableContainer)_dataSet;
                var gd = ds.GetCSTable(tableName);
                if (gd != null)
                {
                    return new ADataTable(gd);
                }
            }

            // This is reached for an unknown name or for a Data object of another type.
            return null;
        }

        public void AddTable(ADataTable newTable)
        {
            if (_dataSet is DataSet)
            {
                var ds = _dataSet as DataSet;
                // The cast throws if newTable wraps an IMUTable rather than a DataTable.
                ds.Tables.Add((DataTable)newTable.Data);
            }
        }

        private object _dataSet =new DataSet();
    }
}
