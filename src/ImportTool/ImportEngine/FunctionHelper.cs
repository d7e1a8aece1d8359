/*
 * Static helpers for the import engine. They sort target table names into point and link geometry
 * tables, test-compile a math expression against typed column variables, check that a path string
 * resolves, and gather the string constants declared on ConstField. The only shared state is one
 * expression factory used to create variables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using LANNOLOR.Amelia.Tools.ImportUI.Data;
using LANNOLOR.Math.Expression;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public class FunctionHelper
    {
        /// <summary>
        /// Shared by every ValidateExpression call and used only to create typed variables.
        /// </summary>
        private static ExpressionFactory _factory = new ExpressionFactory();
        public static bool IsPointGeoTable(string tableName)
        {
            // Names must match exactly, including case; any other name, null included, gives
            // false.
            return tableName == "msm_Node"|| tableName == "m_Station" || tableName == "msm_LoadPoint";
        }

        public static bool IsLinkGeoTable(string tableName)
        {
            return tableName == "msm_Link" || tableName == "msm_Weir" || tableName == "msm_Pump" || tableName == "msm_Valve" || tableName == "msm_Orifice" || tableName == "msm_CurbInlet";
        }

        /// <summary>
        /// Validate math expressions
        /// </summary>
        /// <param name="expressionTerm"></param>
        /// <param name="columns"></param>
        /// <param name="expectedType"></param>
        /// <returns></returns>
        public static bool ValidateExpression(string expressionTerm, Dictionary<string, DbType> columns, Type expectedType = null)
        {
            // Each column becomes a typed variable so that Compile can resolve names and check
            // types. A column whose DbType is outside the cases below, such as Int64, throws
            // instead of making the method return false.
            var validateExp = new MathExpression(expressionTerm);
            foreach (var column in columns)
            {
                switch (column.Value)
                {
                    case DbType.Double:
                    case DbType.Single:
                        validateExp.AddVariable(_factory.CreateVariable<double>(column.Key));
                        break;
                    case DbType.DateTime:
                    case DbType.Time:
                        validateExp.AddVariable(_factory.CreateVariable<DateTime>(column.Key));
                        break;
                    case DbType.Int32:
                        validateExp.AddVariable(_factory.CreateVariable<int>(column.Key));
                        break;
                    case DbType.Boolean:
                        validateExp.AddVariable(_factory.CreateVariable<bool>(column.Key));
                        break;
                    case DbType.String:
                        validateExp.AddVariable(_factory.CreateVariable<string>(column.Key));
                        break;
                    default:
                        throw new Exception("unsupported type");
                }
                
            }

            // With an expected type, the result type is checked as well. The expression is valid
            // when Compile returns no error list or an empty one.
            var errs = expectedType != null ? validateExp.Compile(expectedType) : validateExp.Compile();
            return errs == null || errs.Count == 0;
        }


        public static bool IsPathValid(string filePath)
        {
            try
            {
                // Only checks that the string resolves to a full path; the file need not exist.
                // Null, empty or malformed input throws and yields false.
                System.IO.Path.GetFullPath(filePath);
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// get a list of pre-defined targetGeo column names
        /// </summary>
        /// <returns></returns>
        public static List<string> GetPreDefinedConstGeoFields()
        {
            // GetFields returns public fields, and IsLiteral keeps only the const ones. GetValue
            // reads a const without using the instance passed, and a const that is not a string
            // adds null.
            var consFields = typeof(ConstField).GetFields();

            var instance = new ConstField();
            var constFlds = new List<string>();
            foreach (var fi in consFields)
            {
                if (fi.IsLiteral)
                {
                    var v = fi.GetValue(instance) as string;
                    constFlds.Add(v);
                }
            }

            return constFlds;
        }
    }
}
