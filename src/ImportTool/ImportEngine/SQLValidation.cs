/*
 * Checks filter, sort and distinct expressions by applying them to a DataView and building a table
 * from it; any exception becomes false, with its message in err. Each check has an overload for a
 * plain DataTable, one for a model table, and one for an ADataTable that forwards by the runtime
 * type of its Data. Model tables are checked through an empty DataTable holding their stored,
 * visible columns, so only column names, types and syntax are tested. A null table, an empty
 * expression, or Data of another type counts as valid.
 */
using System;
using System.Data;
using LANNOLOR.Amelia.DataModule.Interface.Services;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public static class SQLValidation
    {
        public static bool IsFilterExpressionValid(DataTable dt, string filterExp, out string err)
        {
            err = null;
            bool isValid = true;
            try
            {
                if (!string.IsNullOrEmpty(filterExp))
                {
                    // Setting RowFilter parses the expression against the table's columns, so bad
                    // syntax or an unknown column throws here and is reported.
                    var view = new DataView(dt) {RowFilter = filterExp};
                    view.ToTable();
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                isValid = false;
            }


            return isValid;
        }

        public static bool IsFilterExpressionValid(IMUTable msmTable, string filterExp, out string err)
        {
            err = null;
            bool isValid = true;
            try
            {
                if (msmTable != null && !string.IsNullOrEmpty(filterExp))
                {
                    // Checked as DataView reads it on the table's stored columns, the way export
                    // applies it, so the text never runs as SQL.
                    return IsFilterExpressionValid(_ColumnsOf(msmTable), filterExp, out err);
                }
            }
            catch (Exception ex)
            {
                // Also catches failures while the column table is being built.
                err = ex.Message;
                isValid = false;
            }
            
            return isValid;
        }

        public static bool IsSortExpressionValid(DataTable dt, string sortExp, out string err)
        {
            err = null;
            bool isValid = true;
            try
            {
                if (!string.IsNullOrEmpty(sortExp))
                {
                    // Each sort entry must name a column of the table, optionally followed by ASC
                    // or DESC; otherwise setting Sort throws.
                    var view = new DataView(dt) {Sort = sortExp};
                    view.ToTable();
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                isValid = false;
            }
            return isValid;
        }

        public static bool IsSortExpressionValid(IMUTable msmTable, string sortExp, out string err)
        {
            err = null;
            bool isValid = true;
            try
            {
                if (msmTable != null && !string.IsNullOrEmpty(sortExp))
                {
                    return IsSortExpressionValid(_ColumnsOf(msmTable), sortExp, out err);
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                isValid = false;
            }

            return isValid;
        }


        public static bool IsDistinctExpressionValid(DataTable dt, string distinctExp, out string err)
        {
            err = null;
            bool isValid = true;
            try
            {
                if (!string.IsNullOrEmpty(distinctExp))
                {
                    var view = new DataView(dt);
                    // Splits the expression into column names. ToTable with distinct set to true
                    // throws if any name is not a column of the table.
                    var distinctStr = MappingGroup.GetDistinctColumnNames(distinctExp);
                    view.ToTable(true, distinctStr);
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                isValid = false;
            }
           
            return isValid;
        }

        public static bool IsDistinctExpressionValid(IMUTable msmTable, string distinctExp, out string err)
        {
            err = null;
            bool isValid = true;
            try
            {
                if (msmTable != null && !string.IsNullOrEmpty(distinctExp))
                {
                    return IsDistinctExpressionValid(_ColumnsOf(msmTable), distinctExp, out err);
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                isValid = false;
            }
           
            return isValid;
        }

        public static bool IsFilterExpressionValid(ADataTable aDT, string filterExp, out string err)
        {
            err = null;
            if (aDT != null && aDT.Data != null)
            {
                // IMUTable is tested first, so Data that is both kinds goes through the
                // model-table check.
                if (aDT.Data is IMUTable)
                {
                    return IsFilterExpressionValid(aDT.Data as IMUTable, filterExp, out err);
                }
                else if (aDT.Data is DataTable)
                {
                    return IsFilterExpressionValid(aDT.Data as DataTable, filterExp, out err);
                }
            }
            // A missing table or Data, or Data of any other type, passes without being checked.
            return true;
        }

        public static bool IsSortExpressionValid(ADataTable aDT, string sortExp, out string err)
        {
            err = null;
            if (aDT != null && aDT.Data != null)
            {
                if (aDT.Data is IMUTable)
                {
                    return IsSortExpressionValid(aDT.Data as IMUTable, sortExp, out err);
                }
                else if (aDT.Data is DataTable)
                {
                    return IsSortExpressionValid(aDT.Data as DataTable, sortExp, out err);
                }
            }
            return true;
        }

        public static bool IsDistinctExpressionValid(ADataTable aDT, string distinctExp, out string err)
        {
            err = null;
            if (aDT != null && aDT.Data != null)
            {
                if (aDT.Data is IMUTable)
                {
                    return IsDistinctExpressionValid(aDT.Data as IMUTable, distinctExp, out err);
                }
                else if (aDT.Data is DataTable)
                {
                    return IsDistinctExpressionValid(aDT.Data as DataTable, distinctExp, out err);
                }
            }
            return true;
        }

        /// <summary>
        /// An empty table with the stored, visible columns of a model table, as export copies it.
        /// </summary>
        private static DataTable _ColumnsOf(IMUTable msmTable)
        {
            // Derived and hidden columns are left out, so an expression that names them fails.
            // Each column's DbType is converted to the matching system type.
            var dt = new DataTable(msmTable.TableName);
            for (int i = 0; i < msmTable.Columns.Count; i++)
            {
                var columnDefinition = msmTable.Columns[i];
                if (!columnDefinition.IsDerived && !columnDefinition.IsHiddenColumn)
                {
                    dt.Columns.Add(columnDefinition.Field, DbAndSystemTypeConvertor.DbType2SystemType(columnDefinition.DbType));
                }
            }
            return dt;
        }
    }
}
