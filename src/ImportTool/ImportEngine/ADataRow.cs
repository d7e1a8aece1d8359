/*
 * Wraps one row so callers can read and write cells by column name, whether the row is an ADO.NET
 * DataRow or a dictionary of values. It also keeps a link back to its owning ADataTable. Which
 * kind of row it is gets decided once, when the row is built, from whether the owning table's Data
 * is an IMUTable.
 */
using System.Collections.Generic;
using System.Data;
using LANNOLOR.Amelia.DataModule.Interface.Services;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public class ADataRow
    {
        private readonly object _dataRow;
        private readonly bool _isAmeliaRowData ;

        public ADataRow(DataRow dr, ADataTable table)
        {
            _dataRow = dr;
            Table = table;
            // In the ADataTable constructor that builds a DataTable from dictionaries, Data is
            // still null at this point, so the flag comes out false there.
            _isAmeliaRowData = table.Data is IMUTable;
        }

        public object this[string column]
        {
            get
            {
                // A null row yields null for every column, and the setter ignores the value.
                if (_dataRow == null)
                    return null;
                if (_isAmeliaRowData)
                {
                    var drdata = _dataRow as Dictionary<string, object>;
                    if (drdata != null && drdata.ContainsKey(column))
                        return drdata[column];
                }
                else
                {
                    var dr = _dataRow as DataRow;
                    if (dr != null)
                        return dr[column];
                }
                return null;
            }

            set
            {
                if (_dataRow == null)
                    return;
                if(_isAmeliaRowData)
                {
                    var drdata = _dataRow as Dictionary<string, object>;
                    // Keys not already present are skipped, not added.
                    if (drdata != null && drdata.ContainsKey(column))
                        drdata[column]= value;
                }
                else
                {
                    var dr = _dataRow as DataRow;
                    if (dr != null)
                        dr[column] = value;
                }
            }
        }

        public ADataTable Table
        {
            get; private set;
        }
    }
}
