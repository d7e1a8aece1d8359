/*
 * Maps one value from a source row either to a target column or to a job variable. The value comes
 * from a single source column or from a math expression over source columns and job variables. The
 * caller sets Converter and calls Initialize with the source and target tables, which binds the
 * expression variables and fixes the target column type. Only after that can it call either Map
 * overload or Validation for each row. GetSourceValue is the shared path: it reads the column
 * directly, or loads each bound variable and evaluates the expression. Validation collects one
 * message per field and records the MUIDs of the rows that fail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.DataModule.Services.DataTables;
using LANNOLOR.Amelia.Infrastructure.Interface.Enum;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.Properties;
using LANNOLOR.Amelia.Tools.ImportUI.Data;
using LANNOLOR.Math.Expression;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public class Mapping
    {
        /// <summary>
        /// Supplies JobVariables. It must be set before Initialize or CheckExpressionVariable runs
        /// on an expression mapping, because both read it.
        /// </summary>
        private Converter _converter;
        private string _sourceColumn;
        private string _targetColumn;
        /// <summary>
        /// Null for single-column mappings. For expression mappings, InitializeSource binds its
        /// variables and compiles it.
        /// </summary>
        private MathExpression _sourceExpression;
        private JobVariable _jobVar;
        /// <summary>
        /// Set by Initialize to the target column's type when that column exists, otherwise to the
        /// source column's type. For expression mappings it is finally replaced by the compiled
        /// expression's return type.
        /// </summary>
        private Type _mappingReturnType;
        /// <summary>
        /// Holds one entry per field and table pair; see _AddValidationMessage.
        /// </summary>
        private List<ValidationMessage> _validationMsg = new List<ValidationMessage>();
        //save variable and column name pairs
        private Dictionary<IVariable, string> _variableToColumnNameDictionary;
        //save variable and job variable pairs
        private Dictionary<IVariable, JobVariable> _expressionJobVarDictionary;
        /// <summary>
        /// Set only when Initialize finds the target column. Otherwise it keeps DbType's default,
        /// which Map's switch does not handle, so Map throws whenever a target column name is set.
        /// </summary>
        private DbType _targetColumnType;
        
        #region constructor

        public Mapping(string sourceColumn, string targetColumn)
        {
            _sourceColumn = sourceColumn;
            _targetColumn = targetColumn;
            _sourceExpression = null;
        }

        public Mapping(MathExpression sourceExpression, string targetColumn)
        {
            _sourceColumn = null;
            _sourceExpression = sourceExpression;
            _targetColumn = targetColumn;
        }

        /// <summary>
        /// The job-variable constructors leave the target column null, which makes both Map
        /// overloads write the result to the job variable instead of a column.
        /// </summary>
        public Mapping(MathExpression sourceExpression, JobVariable varAssign)
        {
            _jobVar = varAssign;
            _sourceExpression = sourceExpression;
        }

        public Mapping(string srcColumn, JobVariable varAssign)
        {
            _jobVar = varAssign;
            _sourceColumn = srcColumn;
        }

        #endregion

        

        public Converter Converter
        {
            set { _converter = value; }
        }

        public string SourceColumn
        {
            get { return _sourceColumn; }
        }


        public string TargetColumn
        {
            get { return _targetColumn; }
        }

        public string SourceExpression
        {
            get
            {
                return _sourceExpression == null ? null : _sourceExpression.Expression;
            }
        }

        /// <summary>
        /// check if the current expression is valid
        /// </summary>
        /// <param name="table"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CheckExpressionVariable(ADataTable table, out string msg)
        {
            // A variable passes if it names a source column or a job variable. Missing names are
            // joined with commas: for example, missing a and b give "a,b". A single-column mapping
            // always passes with an empty message.
            bool isValidExpr = true;
            var sb = new System.Text.StringBuilder();
            if (_sourceExpression != null)
            {
                foreach (var varName in _sourceExpression.ExpressionVariables)
                {
                    if (table.GetColumnIndex(varName) == -1 && !_converter.JobVariables.ContainsKey(varName))
                    {
                        sb.Append(varName).Append(",");
                        isValidExpr = false;
                    }
                }
            }
            msg = sb.ToString().TrimEnd(',');
            return isValidExpr;
        }

        public Type MappingReturnType
        {
            get
            {
                return _mappingReturnType;
            }
        }

        public JobVariable JobVar
        {
            get { return _jobVar; }
        }

        public List<ValidationMessage> ValidationMessage
        {
            get { return _validationMsg; }
        }


        void _AddValidationMessage(ValidationMessage msg, string muid)
        {
            // Messages are matched by field name and table name. A repeat only adds the row's
            // MUID, once, so one entry lists all failing rows and keeps the first message text.
            var findItem = _validationMsg.Find(x => x.FieldName == msg.FieldName && x.TableName == msg.TableName);
            if (findItem != null)
            {
                if (!findItem.Muids.Contains(muid))
                {
                    findItem.Muids.Add(muid);
                }
            }
            else
            {
                msg.Muids.Add(muid);
                _validationMsg.Add(msg);
            }
        }

        /// <summary>
        /// Leaves both variable dictionaries null for single-column mappings. GetSourceValue never
        /// reads them in that case because it returns earlier.
        /// </summary>
        private void InitializeSource(ADataTable sourceTable)
        {
            //map from one column of source table to target column, return immediately
            if (!string.IsNullOrEmpty(_sourceColumn)) return;

            var expressionFactory = new ExpressionFactory();
            // Both dictionaries are created anew on each call.
            _variableToColumnNameDictionary = new Dictionary<IVariable, string>();
            _expressionJobVarDictionary = new Dictionary<IVariable, JobVariable>();
            var jobVariableDictionary = _converter.JobVariables;
            foreach (var varStr in _sourceExpression.ExpressionVariables)
            {
                // A job variable takes precedence over a source column with the same name. Job
                // variables may be string, double, int or DateTime; any other type throws.
                if (jobVariableDictionary.ContainsKey(varStr))
                {
                    var varType = jobVariableDictionary[varStr].VarType;

                    IVariable expressionVariable;
                    if (varType == typeof(String))
                    {
                        expressionVariable = expressionFactory.CreateVariable<string>(varStr);
                        _sourceExpression.AddVariable(expressionVariable);
                    }
                    else if (varType == typeof(Double))
                    {
                        expressionVariable = expressionFactory.CreateVariable<double>(varStr);
                        _sourceExpression.AddVariable(expressionVariable);
                    }
                    else if (varType == typeof(Int32))
                    {
                        expressionVariable = expressionFactory.CreateVariable<int>(varStr);
                        _sourceExpression.AddVariable(expressionVariable);
                    }
                    else if (varType == typeof(DateTime))
                    {
                        expressionVariable = expressionFactory.CreateVariable<DateTime>(varStr);
                        _sourceExpression.AddVariable(expressionVariable);
                    }
                    else
                    {
                        throw new Exception("Unsupported data type: " + varType);
                    }
                    _expressionJobVarDictionary.Add(expressionVariable, jobVariableDictionary[varStr]);
                }
                else
                {
                    // Source columns may also be Single, which is read as double. A name that is
                    // neither a job variable nor a column throws and reports that name.
                    var columnIndex = sourceTable.GetColumnIndex(varStr);
                    if (columnIndex != -1)
                    {
                        IVariable expressionVariable;
                        var columnType = sourceTable.GetColumnType(varStr);
                        if (columnType == typeof(String))
                        {
                            expressionVariable = expressionFactory.CreateVariable<string>(varStr);
                            _sourceExpression.AddVariable(expressionVariable);
                        }
                        else if (columnType == typeof(Double) || columnType == typeof(Single))
                        {
                            expressionVariable = expressionFactory.CreateVariable<double>(varStr);
                            _sourceExpression.AddVariable(expressionVariable);
                        }
                        else if (columnType == typeof(Int32))
                        {
                            expressionVariable = expressionFactory.CreateVariable<int>(varStr);
                            _sourceExpression.AddVariable(expressionVariable);
                        }
                        else if (columnType == typeof(DateTime))
                        {
                            expressionVariable = expressionFactory.CreateVariable<DateTime>(varStr);
                            _sourceExpression.AddVariable(expressionVariable);
                        }
                        else
                        {
                            throw new Exception("Unsupported data type: " + columnType);
                        }

                        _variableToColumnNameDictionary.Add(expressionVariable, varStr);
                    }
                    else
                    {
                        throw new Exception("Source column '" + varStr + "' not available");
                    }
                }
            }

            // Compiling after every variable is added fixes the return type, which replaces the
            // type Initialize took from the target or source column.
            _sourceExpression.Compile();
            _mappingReturnType = _sourceExpression.ReturnType;
        }

        public object GetSourceValue(ADataRow sourceRow)
        {
            // for one column mapping, return the source column value
            if (!string.IsNullOrEmpty(_sourceColumn))
            {
                // Single-column mappings return the raw cell, including DBNull, with no
                // conversion.
                return sourceRow[_sourceColumn];
            }

            //for expression mapping, compare all expression variables in current source row 
            var isValid = true;
            // A DBNull cell in any bound column, or a job variable whose value is null or DBNull,
            // makes the method return DBNull without evaluating the expression.
            foreach (var keyvaluePair in _variableToColumnNameDictionary)
            {
                var currentVariable = keyvaluePair.Key;
                var colName = keyvaluePair.Value;
                if (sourceRow[colName] != DBNull.Value)
                {
                    currentVariable.Value = sourceRow[colName];
                   
                }
                else
                {
                    isValid = false;
                    break;
                }
            }

            foreach (var keyValuePair in _expressionJobVarDictionary)
            {
                var currentVariable = keyValuePair.Key;
                if (keyValuePair.Value != null && keyValuePair.Value.Value != null &&
                    keyValuePair.Value.Value != DBNull.Value)
                {
                    currentVariable.Value = keyValuePair.Value.Value;
                }
                else
                {
                    isValid = false;
                    break;
                }
            }

            // Every variable now holds this row's value, so Evaluate sees only current data.
            if (!isValid) return DBNull.Value;
            return _sourceExpression.Evaluate();
        }

        /// <summary>
        /// Initialize mapping object by source and target table to get variable index to its corresponding source table and target table
        /// </summary>
        /// <param name="sourceTable"></param>
        /// <param name="targetTable"></param>
        public void Initialize(ADataTable sourceTable, ADataTable targetTable)
        {
            // Clears messages from any earlier run before the mapping is bound again.
            _validationMsg.Clear();
            // The type comes from the target table when that table has the column, otherwise from
            // the source column. For expression mappings, InitializeSource then replaces it.
            if (!string.IsNullOrEmpty(_targetColumn) && targetTable != null && targetTable.GetColumnIndex(_targetColumn) != -1)
            {
                _mappingReturnType = targetTable.GetColumnType(_targetColumn);
                _targetColumnType = DbAndSystemTypeConvertor.SystemType2DbType(_mappingReturnType);
            }
            else
            {
                _mappingReturnType = sourceTable.GetColumnType(_sourceColumn);
            }
            InitializeSource(sourceTable);
        }

        public object Map(ADataRow sourceRow, IMUTable msmTable, string muid)
        {
            // Stays null when there is nothing to write: an empty or DBNull source, an unknown
            // domain name, or a status code that does not match.
            object obj2Map = null;

            var sourceValue = GetSourceValue(sourceRow);

            if (!string.IsNullOrEmpty(_targetColumn))
            {
                // Converts to the target column's type. Time is handled like DateTime and Single
                // like Double.
                switch (_targetColumnType)
                {
                    case DbType.DateTime:
                    case DbType.Time:
                        if (sourceValue != DBNull.Value && !string.IsNullOrEmpty(sourceValue.ToString()))
                        {
                            obj2Map = Convert.ToDateTime(sourceValue);
                        }
                        break;
                    case DbType.Double:
                    case DbType.Single:
                        if (sourceValue != DBNull.Value && !string.IsNullOrEmpty(sourceValue.ToString()))
                        {
                            obj2Map = Convert.ToDouble(sourceValue);
                        }
                        break;
                    case DbType.Int32:
                    case DbType.Int64:
                        // Integer columns fall into three cases, tested in order: domain columns,
                        // status-code columns, then plain integers. Nothing is mapped if the model
                        // table has no definition for the column or the value is empty.
                        var columnDefinition = msmTable.Columns[_targetColumn];
                        var sourceValueString = sourceValue == null ? string.Empty : sourceValue.ToString();
                        if (columnDefinition != null && !string.IsNullOrEmpty(sourceValueString))
                        {
                            if (columnDefinition.IsDomain)
                            {
                                var domainValueInt = -1;
                                var isValid = true;
                                // A domain column accepts the integer itself or a domain name: "3"
                                // maps to 3, while a name is looked up and its stored value
                                // parsed. An unknown name maps nothing. A found value that does
                                // not parse gives 0, because TryParse sets its out value.
                                if (!int.TryParse(sourceValueString, out domainValueInt))
                                {
                                    var valueInString = msmTable.GetDomainValueFromName(columnDefinition.Field, sourceValueString);
                                    if (!string.IsNullOrEmpty(valueInString))
                                    {
                                        int.TryParse(valueInString, out domainValueInt);
                                    }
                                    else
                                    {
                                        isValid = false;
                                    }
                                }

                                if (isValid)
                                {
                                    obj2Map = domainValueInt;
                                }
                            }
                            else if (columnDefinition.StatusCodeType != -1)
                            {
                                var statusCodeInt = -1;
                                // A non-negative number is kept as its original string, not as an
                                // int, and only when a status code with that number exists for the
                                // column's code type. Anything else, including a negative number,
                                // is looked up as a status code name and mapped to the id found.
                                if (int.TryParse(sourceValueString, out statusCodeInt) && statusCodeInt > -1)
                                {
                                    var statusCodeName = ((IMStatusCode)msmTable.DataTables["m_StatusCode"]).GetStatusCodeName(columnDefinition.StatusCodeType, statusCodeInt);
                                    if (!string.IsNullOrEmpty(statusCodeName))
                                    {
                                        obj2Map = sourceValueString;
                                    }
                                }
                                else
                                {
                                    var statusCodeIdFromName =
                                        ((IMStatusCode)msmTable.DataTables["m_StatusCode"]).GetStatusCodeFromName(
                                            columnDefinition.StatusCodeType, sourceValueString);
                                    if (statusCodeIdFromName != null)
                                    {
                                        obj2Map = statusCodeIdFromName;
                                    }
                                }
                            }
                            //normal int
                            else
                            {
                                if (sourceValue != DBNull.Value && !string.IsNullOrEmpty(sourceValue.ToString()))
                                {
                                    // Int64 columns receive a long so large values are not
                                    // narrowed. Int32 columns use Convert.ToInt32, which throws on
                                    // overflow.
                                    obj2Map = _targetColumnType == DbType.Int64 ? Convert.ToInt64(sourceValue) : Convert.ToInt32(sourceValue);
                                }
                            }
                            
                        }
                        break;
                        
                    case DbType.String:
                        // DBNull becomes an empty string here, because DBNull.ToString() returns
                        // one.
                        obj2Map = sourceValue.ToString();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        
            else
            {
                // With no target column the value goes to the job variable. GetSourceValue runs a
                // second time, so an expression is evaluated twice for this row.
                JobVar.Value = GetSourceValue(sourceRow);
                obj2Map = JobVar.Value;
            }
            return obj2Map;
        }

        public object Map(ADataRow sourceRow, ADataRow targetRow)
        {
            object obj2Map;
            var sourceValue = GetSourceValue(sourceRow);
            if (!string.IsNullOrEmpty(_targetColumn))
            {
                // Row-to-row mapping copies the value unchanged, with no type conversion.
                obj2Map = sourceValue;
                targetRow[_targetColumn] = sourceValue;
                
            }
            
            else
            {
                // Assigns the job variable and returns the same value.
                obj2Map = JobVar.Value = sourceValue;
            }
            return obj2Map;
        }

        public void Validation(ADataRow sourceRow, IMUTable targetTable, string muid)
        {
            var sourceValue = GetSourceValue(sourceRow);
            // Null and DBNull become null, so empty values are never validated; mappings to job
            // variables are skipped as well.
            var valueString = (sourceValue == DBNull.Value || sourceValue == null)
                ? null
                : sourceValue.ToString();
            if (!string.IsNullOrEmpty(valueString) && !string.IsNullOrEmpty(_targetColumn))
            {
                var columnDef = targetTable.Columns[_targetColumn];
                string strError;
                // The model table decides whether the value is valid. For domain and status-code
                // columns, the error text gets the allowed pairs appended, each written as (key,
                // value) and separated by commas.
                var isValueValid = targetTable.DataValueValidating(muid, columnDef.Field, sourceValue, out strError);
                if (!isValueValid)
                {
                    if (columnDef.IsDomain)
                    {
                        var domainList = targetTable.DataTables.GetDomain(targetTable.TableName, _targetColumn);
                        var sbDomain = new System.Text.StringBuilder();
                        foreach (var keyvaluePair in domainList)
                        {
                            var s = string.Format("({0}, {1})", keyvaluePair.Key, keyvaluePair.Value);
                            sbDomain.Append(s).Append(",");
                        }
                        strError += string.Format(Resources.Mapping_Domain_Invalid, sbDomain.ToString().TrimEnd(','));
                    }
                    else if (columnDef.StatusCodeType > -1)
                    {
                        var statusCodesList = ((IMStatusCode) targetTable.DataTables["m_StatusCode"]).GetStatusCodesByType((StatusCodeTypeEnum)columnDef.StatusCodeType, true);
                        var sbStatusCodes = new System.Text.StringBuilder();
                        foreach (var kvp in statusCodesList)
                        {
                            var s = string.Format("({0}, {1})", kvp.Key, kvp.Value);
                            sbStatusCodes.Append(s).Append(",");
                        }
                        strError += string.Format(Resources.Mapping_StatusCode_Range, sbStatusCodes.ToString().TrimEnd(','));
                    }
                }

                if (!isValueValid)
                {
                    ValidationMessage validationMsgEntry;
                    // Description columns report a warning carrying the raw error. Any other
                    // column reports an error that names the source table, the source column and
                    // the target column.
                    if (columnDef.Category == "Description")
                    {
                        validationMsgEntry = new ValidationMessage(MsgPriority.Warning, strError, sourceRow.Table.TableName, _sourceColumn);
                    }
                    else
                    {
                        var errorMsg = string.Format(Resources.Mapping_convert_failed, sourceRow.Table.TableName, _sourceColumn, _targetColumn, strError);
                        validationMsgEntry = new ValidationMessage(MsgPriority.Error, errorMsg, sourceRow.Table.TableName, _sourceColumn);
                    }
                    _AddValidationMessage(validationMsgEntry, muid);
                }

                
            }
        }
    }
}
