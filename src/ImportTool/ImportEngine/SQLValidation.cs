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
                    var view = new DataView(dt) {RowFilter = filterExp};
                    var newTable = view.ToTable();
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
                    var sqlString = string.Format("select * from {0} where {1}", msmTable.TableName, filterExp);
                    msmTable.DataTables.DataSource.ExecuteSqlNonQuery(sqlString);
                }
            }
            catch (Exception ex)
            {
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
                    var view = new DataView(dt) {Sort = sortExp};
                    var newTable = view.ToTable();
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
                    var sqlString = string.Format("select * from {0} order by {1}", msmTable.TableName, sortExp);
                    msmTable.DataTables.DataSource.ExecuteSqlNonQuery(sqlString);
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
                    var distinctStr = distinctExp.Split(',');
                    var newTable = view.ToTable(true, distinctStr);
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
                    var sqlString = string.Format("select distinct {1} from {0}", msmTable.TableName, distinctExp);
                    msmTable.DataTables.DataSource.ExecuteSqlNonQuery(sqlString);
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
                if (aDT.Data is IMUTable)
                {
                    return IsFilterExpressionValid(aDT.Data as IMUTable, filterExp, out err);
                }
                else if (aDT.Data is DataTable)
                {
                    return IsFilterExpressionValid(aDT.Data as DataTable, filterExp, out err);
                }
            }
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
    }
}
