/*
 * Puts either an ADO.NET DataTable or an IMUTable behind one API for column lookup, typing, row
 * access and column listing, with each member branching on _isMsmTable. DataTable-backed tables
 * keep ADataRow wrappers built at construction and extended by NewRow. IMUTable-backed tables keep
 * none, so Rows stays empty and the row count comes from the IMUTable itself. A third constructor
 * copies dictionary records into a new typed DataTable, taking column types from the IMUTable's
 * column definitions.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Tools.ImportUI.Data;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public class ADataTable
    {
        private readonly object _dataTable;
        private readonly bool _isMsmTable;
        /// <summary>
        /// Row wrappers in table order; filled only for DataTable-backed tables.
        /// </summary>
        private readonly List<ADataRow> _drs = new List<ADataRow>();

        public ADataTable(DataTable dt)
        {
            _dataTable = dt;
            foreach (DataRow dr in dt.Rows)
            {
                _drs.Add(new ADataRow(dr, this));
            }
        }

        public ADataTable(IMUTable dt)
        {
            _dataTable = dt;
            // No rows are wrapped here, so Rows stays empty while TableRowCount reports the
            // IMUTable's count.
            _isMsmTable = true;
        }

        public ADataTable(IMUTable msmDt, List<Dictionary<string, object>> datas)
        {
            var dt = new DataTable();
            // Column names and order come from the first record only; with no records the
            // DataTable gets no columns and no rows.
            if (datas.Count > 0)
            {
                var d = datas[0];
                foreach (var key in d.Keys)
                {
                    var dc = new DataColumn(key);
                    // Each column's type comes from msmDt's definition of the column with the same
                    // name.
                    var colDef = msmDt.Columns[key];
                    dc.DataType = DbAndSystemTypeConvertor.DbType2SystemType(colDef.DbType);
                    dt.Columns.Add(dc);
                }
            }

            foreach (var data in datas)
            {
                // Values are placed by position, so every record must list its values in the same
                // key order as the first record, with compatible types.
                dt.Rows.Add(data.Values.ToArray());
            }
            foreach (DataRow dr in dt.Rows)
            {
                _drs.Add(new ADataRow(dr, this));
            }
            // Assigned last, so the row wrappers built above saw Data as null and took the DataRow
            // branch.
            _dataTable = dt;
        }

        public object Data
        {
            get { return _dataTable; }
        }

        public System.Type GetColumnType(string columnName)
        {
            // Falls back to string when the name is empty or the column is unknown.
            var type = typeof(string);
            if (!string.IsNullOrEmpty(columnName) && _dataTable != null)
            {
                if (_isMsmTable)
                {
                    var d = ((IMUTable)_dataTable).Columns;
                    var idx = d.GetIndex(columnName);
                    // An index of -1 means the column isn't defined, so the string default is
                    // kept.
                    if (idx!= -1)
                    {
                        type = DbAndSystemTypeConvertor.DbType2SystemType(d[columnName].DbType);
                    }
                }
                else
                {
                    var cl = ((DataTable) _dataTable).Columns[columnName];
                    if (cl != null)
                    {
                        type = cl.DataType;
                    }
                }

            }
            return type;
        }

        public int GetColumnIndex(string columnName)
        {
            // Returns -1 for an empty name or an unknown column, the same result
            // DataColumnCollection.IndexOf gives.
            var idx = -1;
            if (!string.IsNullOrEmpty(columnName) && _dataTable != null)
            {
                if (_isMsmTable)
                {
                    var d = ((IMUTable)_dataTable).Columns;
                    idx = d.GetIndex(columnName);
                }
                else
                {
                    idx = ((DataTable)_dataTable).Columns.IndexOf(columnName);
                }

            }
            return idx;
        }

        public string TableName
        {
            get
            {
                if (_dataTable == null)
                    return null;
                if (_isMsmTable)
                {
                    return ((IMUTable)_dataTable).TableName;
                }
                else
                {
                    return ((DataTable)_dataTable).TableName;
                }
            }
        }

        public ADataRow NewRow()
        {
            if (!_isMsmTable)
            {
                var dr = ((DataTable)_dataTable).NewRow();
                var res = new ADataRow(dr, this);
                ((DataTable)_dataTable).Rows.Add(dr);
                _drs.Add(res);
                return res;
            }
            else
            {
                // IMUTable-backed tables can't create rows, so the caller always gets an exception
                // here.
                throw new System.Exception("Can execute newrow operation.");
            }
        }

        public List<ADataRow> Rows
        {
            get
            {
                // Returns the live list, so changes made by callers change this table's row
                // wrappers.
                return _drs;
            }
        }

        public int TableRowCount
        {
            get
            {
                if (_isMsmTable)
                {
                    // Counted from the IMUTable's id list, because Rows is empty for these tables.
                    return ((IMUTable)_dataTable).GetMUIDs().Count;
                }
                else
                {
                    return ((DataTable)_dataTable).Rows.Count;
                }
            }
        }

        public List<string> ColumnNames
        {
            get
            {
                var res = new List<string>();
                if (_isMsmTable)
                {
                    var msmTable = _dataTable as IMUTable;
                    if (msmTable != null)
                    {
                        for (var i = 0; i < msmTable.Columns.Count; i++)
                        {
                            var colDef = msmTable.Columns[i];
                            // Derived columns are left out.
                            if (!colDef.IsDerived)
                            {
                                res.Add(colDef.Field);
                            }
                        }
                        // Geometry tables get extra names not taken from Columns. Point tables add
                        // X and Y, link tables add FromX, FromY, ToX and ToY, and geometry is
                        // added last in either case.
                        if (msmTable is IMUGeomTable)
                        {
                            if (FunctionHelper.IsPointGeoTable(msmTable.TableName))
                            {
                                res.Add("X");
                                res.Add("Y");
                            }
                            else if (FunctionHelper.IsLinkGeoTable(msmTable.TableName))
                            {
                                res.Add("FromX");
                                res.Add("FromY");
                                res.Add("ToX");
                                res.Add("ToY");
                            }
                            res.Add("geometry");
                        }
                    }
                }
                else
                {
                    var dataTable = _dataTable as DataTable;
                    if (dataTable != null)
                    {
                        // Every DataTable column is listed, with no derived filter and no extra
                        // names.
                        res.AddRange(from DataColumn c in dataTable.Columns select c.ColumnName);
                    }
                }
                return res;
            }
        }
    }
}
