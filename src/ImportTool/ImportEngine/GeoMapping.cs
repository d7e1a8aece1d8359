/*
 * Maps the geometry of one source row onto a target row or geometry table. It works either from
 * coordinate columns (X/Y, or FromX/FromY/ToX/ToY) or from one well-known text or binary geometry
 * value. The constructor picks the mode, and Initialize binds and compiles any mapped expressions.
 * GetSourceValue then gathers each row's values keyed by target column, and both Map and both
 * Validation overloads start from that result. Validation messages build up in one list that
 * Initialize clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser;
using LANNOLOR.Amelia.SharedComponents;
using LANNOLOR.Math.Expression;
using System.Text;
using ExpressionVariable = LANNOLOR.Math.Expression.IVariable;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.Properties;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
	/// <summary>
	/// GeoMapping
	/// </summary>
	public class GeoMapping
	{
		/// <summary>
		/// Source column name to target column name; GetSourceValue reads each value by the source
		/// name and stores it under the target name.
		/// </summary>
		private readonly Dictionary<string, string> _srcTgtCoordinateMapping;
		/// <summary>
		/// Expression to target column; may be null. The expression objects themselves are changed
		/// by Initialize, which adds variables to them and compiles them.
		/// </summary>
		private readonly Dictionary<MathExpression, string> _srcExpressTargetColumnMapping;
		/// <summary>
		/// For each expression, the variables created in InitializeSource and the source column
		/// each one reads. Only Initialize fills it, and GetSourceValue reads it for every row.
		/// </summary>
		private readonly Dictionary<MathExpression, Dictionary<ExpressionVariable, string>> _expVariableToColumnNameDictionary = new Dictionary<MathExpression, Dictionary<ExpressionVariable, string>>();
		private readonly List<ValidationMessage> _validationMsg = new List<ValidationMessage>();
		private readonly bool _isCoordinateMapping = true;//geometry or XY

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="srcTrgMapping"></param>
		/// <param name="srcExpressions"></param>
		public GeoMapping(Dictionary<string, string> srcTrgMapping, Dictionary<MathExpression, string> srcExpressions = null)
		{
			_srcTgtCoordinateMapping = srcTrgMapping;
			_srcExpressTargetColumnMapping = srcExpressions;
			// Only target values are checked, not source names. Example: {"WKT":"geometry"} turns
			// coordinate mode off, while {"E":"X","N":"Y"} keeps it on.
			if ((srcTrgMapping != null && srcTrgMapping.ContainsValue("geometry")) || (srcExpressions != null && srcExpressions.ContainsValue("geometry")))
			{
				_isCoordinateMapping = false;
			}
		}

		/// <summary>
		/// ValidationMessages
		/// </summary>
		public List<ValidationMessage> ValidationMessage { get { return _validationMsg; } }

		/// <summary>
		/// Gets source target coordinate mappings.
		/// </summary>
		/// <value>
		/// The source target coordinate mappings.
		/// </value>
		public Dictionary<string, string> SrcTargetCoordinateMappings { get { return _srcTgtCoordinateMapping; } }

		/// <summary>
		/// Gets source expression target mappings.
		/// </summary>
		/// <value>
		/// The source expression target mappings.
		/// </value>
		public Dictionary<MathExpression, string> SrcExpressionTargetMappings { get { return _srcExpressTargetColumnMapping; } }

		/// <summary>
		/// Verifies the expression variable.
		/// </summary>
		/// <param name="table">The table.</param>
		/// <param name="expression">The expression.</param>
		/// <param name="msg">The MSG.</param>
		/// <returns>
		///   <c>true</c> if [is expression valid with table] [the specified table]; otherwise, <c>false</c>.
		/// </returns>
		public bool CheckExpressionVariable(ADataTable table, MathExpression expression, out string msg)
		{
			// Collects every expression variable missing from the table's column names; a null
			// expression passes with an empty message. Example: variables a, b, c with only b
			// present give msg "a,c" and false.
			var isValidExpr = true;
			var strBuilder = new StringBuilder();
			if (expression != null)
			{
				foreach (var varName in expression.ExpressionVariables)
				{
					if (!table.ColumnNames.Contains(varName))
					{
						strBuilder.Append(varName).Append(",");
						isValidExpr = false;
					}
				}
			}

			// TrimEnd drops the separator left after the last appended name.
			msg = strBuilder.ToString().TrimEnd(',');
			return isValidExpr;
		}

		#region ValidationMessage

		/// <summary>
		/// Merges by field and table name. A later message for the same pair only adds its muid to
		/// the first message, once, and its own text is dropped. A new pair's message gets the muid
		/// and is stored.
		/// </summary>
		private void _AddValidationMessage(ValidationMessage msg, string muid)
		{
			var vm = _validationMsg.Find(x => x.FieldName == msg.FieldName && x.TableName == msg.TableName);
			if (vm != null)
			{
				if (!vm.Muids.Contains(muid))
				{
					vm.Muids.Add(muid);
				}
			}
			else
			{
				msg.Muids.Add(muid);
				_validationMsg.Add(msg);
			}
		}
		#endregion

		/// <summary>
		/// Initializes the specified source.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="target">The target.</param>
		public void Initialize(ADataTable source, ADataTable target)
		{
			// Messages and variable bindings from an earlier run are dropped, so calling this
			// again binds each expression afresh.
			_validationMsg.Clear();
			// Must be cleared before rebinding, because InitializeSource adds each expression as a
			// key and Dictionary.Add throws on a key already present.
			_expVariableToColumnNameDictionary.Clear();
			InitializeSource(source);
		}

		/// <summary>
		/// Creates one typed variable per variable name, using the column's type in the source
		/// table. Only string, double and int columns are accepted; another type or a missing
		/// column throws, and expressions handled before that stay bound.
		/// </summary>
		private void InitializeSource(ADataTable source)
		{
			if (_srcExpressTargetColumnMapping != null) //if source is data object
			{
				//prepare to create variable for math expression
				var exVariableFactory = new ExpressionFactory();

				foreach (var keyValPair in _srcExpressTargetColumnMapping)
				{
					var expression = keyValPair.Key;
					var dicVariableToHeaderText = new Dictionary<ExpressionVariable, string>();
					foreach (var x in expression.ExpressionVariables)
					{
						//check whether suorce column available
						var sourceColIndex = source.GetColumnIndex(x);
						if (sourceColIndex != -1)
						{
							//create variable for math expression, set it with column name
							ExpressionVariable v;

							var dataType = source.GetColumnType(x);
							if (dataType == typeof(string))
							{
								v = exVariableFactory.CreateVariable<string>(x);
								expression.AddVariable(v);
							}
							else if (dataType == typeof(double))
							{
								v = exVariableFactory.CreateVariable<double>(x);
								expression.AddVariable(v);
							}
							else if (dataType == typeof(int))
							{
								v = exVariableFactory.CreateVariable<int>(x);
								expression.AddVariable(v);
							}
							else
							{
								throw new Exception("Unsupported data type: " + dataType);
							}
							// Keyed to the column name so that GetSourceValue can read this column
							// from every row.
							dicVariableToHeaderText.Add(v, x);
						}
						else
						{
							throw new Exception("Source column '" + x + "' not available");
						}
					}

					expression.Compile(); //very important for the performance - compile the expression before using it to evaluate
					// Stored only after compiling succeeds, so an expression that threw above has
					// no binding entry.
					_expVariableToColumnNameDictionary.Add(expression, dicVariableToHeaderText);
				}
			}
		}

		/// <summary>
		/// Gets the source value.
		/// </summary>
		/// <param name="sourceRow">The source row.</param>
		/// <returns></returns>
		public object GetSourceValue(ADataRow sourceRow)
		{
			// Returns target column to value: coordinate mappings copy the raw row value and
			// expressions add their evaluated result. A target column that appears in both
			// mappings makes Add throw.
			var dicSrcValues = new Dictionary<string, object>();

			if (_srcTgtCoordinateMapping != null)
			{
				foreach (var old2NewCoordinateColumn in _srcTgtCoordinateMapping)
				{
					dicSrcValues.Add(old2NewCoordinateColumn.Value, sourceRow[old2NewCoordinateColumn.Key]);
				}
			}

			// Expressions contribute only after Initialize; without it the binding dictionary is
			// empty and nothing is evaluated.
			if (_srcExpressTargetColumnMapping != null && _srcExpressTargetColumnMapping.Count > 0)
			{
				foreach (var expressionVariables in _expVariableToColumnNameDictionary)
				{
					foreach (var variable in expressionVariables.Value)
					{
						var variableToSetValue = variable.Key;
						var sourceHeaderText = variable.Value;
						var sourceValue = sourceRow[sourceHeaderText];
						// DBNull and null are replaced by Double.MinValue, so the variable still
						// holds a number when the expression is evaluated.
						if (sourceValue != DBNull.Value && sourceValue != null)
						{
							variableToSetValue.Value = sourceValue;
						}
						else
						{
							variableToSetValue.Value = Double.MinValue;
						}
					}
					// Evaluate runs once per expression, after all of its variables hold this
					// row's values.
					dicSrcValues.Add(_srcExpressTargetColumnMapping[expressionVariables.Key], expressionVariables.Key.Evaluate());
				}
			}
			return dicSrcValues;
		}

		/// <summary>
		/// Returns null when the mappings produced no such target. Example: a two-value mapping
		/// onto "E" and "N" gives null for both X and Y.
		/// </summary>
		private double? _GetTargetValue(Dictionary<string, double?> srcValueObj, string targetColumn)
		{
			if (!srcValueObj.ContainsKey(targetColumn))
			{
				return null;
			}
			else
			{
				return srcValueObj[targetColumn];
			}
		}


		/// <summary>
		/// Parses WKT and returns its well-known binary. A multi-geometry keeps only its first
		/// member. An empty multi-geometry, an unlisted geometry type or a null parse result gives
		/// null.
		/// </summary>
		private byte[] _GetGeometryBinary(string wellKnownText)
		{
			GeoAPI.Geometries.IGeometry iGeometry = GeoAPIHelper.GetIGeometryFromWKT(wellKnownText, false);
			byte[] geometryBinary = null;
			if(iGeometry!=null)
			{
				switch (iGeometry.GeometryType)
				{
					case "Point":
					case "Polygon":
					case "LineString":
						geometryBinary = iGeometry.AsBinary();
						break;
					case "MultiPoint":

						if (iGeometry is GeoAPI.Geometries.IMultiPoint && ((GeoAPI.Geometries.IMultiPoint)iGeometry).Count > 0)
						{
							geometryBinary = ((GeoAPI.Geometries.IMultiPoint)iGeometry)[0].AsBinary();
						}
						break;
					case "MultiLineString":
						if (iGeometry is GeoAPI.Geometries.IMultiLineString && ((GeoAPI.Geometries.IMultiLineString)iGeometry).Count > 0)
						{
							geometryBinary = ((GeoAPI.Geometries.IMultiLineString)iGeometry)[0].AsBinary();
						}
						break;
					case "MultiPolygon":
						if (iGeometry is GeoAPI.Geometries.IMultiPolygon && ((GeoAPI.Geometries.IMultiPolygon)iGeometry).Count > 0)
						{
							geometryBinary = ((GeoAPI.Geometries.IMultiPolygon)iGeometry)[0].AsBinary();
						}
						break;
				}
			}
			return geometryBinary;
		}


		/// <summary>
		/// Reverse lookup from a target column to its source, used only to name the column in
		/// validation messages; gives an empty string when nothing targets it.
		/// </summary>
		private string _FindSrc(string targetColumnName)
		{
			var strSrc = string.Empty;
			if (_srcTgtCoordinateMapping != null)
			{
				// A mapping with no pair for this column leaves the name as it is. When both
				// mappings target it, the expression text overwrites the column name.
				var srcPair = _srcTgtCoordinateMapping.FirstOrDefault(x => x.Value == targetColumnName);
				strSrc = srcPair.Key ?? strSrc;
			}

			if (_srcExpressTargetColumnMapping != null && _srcExpressTargetColumnMapping.Count > 0)
			{
				// FirstOrDefault yields a default pair with a null Key when no expression matches,
				// so ?. and ?? keep the earlier result.
				var expPair = _srcExpressTargetColumnMapping.FirstOrDefault(x => x.Value == targetColumnName);
				strSrc = expPair.Key?.Expression ?? strSrc;
			}
			return strSrc;
		}

		/// <summary>
		/// Maps the specified source row.
		/// </summary>
		/// <param name="sourceRow">The source row.</param>
		/// <param name="targetRow">The target row.</param>
		/// <returns></returns>
		public object Map(ADataRow sourceRow, ADataRow targetRow)
		{
			// Returns null unless something was written. In coordinate mode it returns a
			// dictionary of the written coordinates; in geometry mode it returns the WKT text.
			object geometryValue = null;
			var srcValueObj = GetSourceValue(sourceRow);

			if (_isCoordinateMapping)
			{
				var dicSrcValueObj = srcValueObj as Dictionary<string, object>;
				if (dicSrcValueObj != null)
				{
					//convert to double
					bool success = true;
					var dicTargetValue = new Dictionary<string, double?>();
					foreach (var keyValuePair in dicSrcValueObj)
					{
						var srcStrValue = keyValuePair.Value == null ? string.Empty : keyValuePair.Value.ToString();
						double valueDouble;
						// A null value becomes an empty string and fails to parse too. One failed
						// value marks the whole row, so no target column is written, although the
						// loop still runs over the rest.
						if (!Double.TryParse(srcStrValue, out valueDouble))
						{
							success = false;
							continue;
						}
						dicTargetValue.Add(keyValuePair.Key, valueDouble);
					}

					if (success)
					{
						// The count decides the shape: 2 values are a point, 4 are a from-to line,
						// and any other count writes nothing. Example: {X:1.5, Y:2} sets targetRow
						// X=1.5 and Y=2.
						if (dicTargetValue.Count == 2)
						{
							var targetX = _GetTargetValue(dicTargetValue, "X");
							var targetY = _GetTargetValue(dicTargetValue, "Y");
							targetRow["X"] = targetX;
							targetRow["Y"] = targetY;
							geometryValue = new Dictionary<string, double?>() { { "X", targetX }, { "Y", targetY } };
						}
						else if (dicTargetValue.Count == 4)
						{
							var targetFromX = _GetTargetValue(dicTargetValue, "FromX");
							var targetFromY = _GetTargetValue(dicTargetValue, "FromY");
							var targetToX = _GetTargetValue(dicTargetValue, "ToX");
							var targetToY = _GetTargetValue(dicTargetValue, "ToY");
							targetRow["FromX"] = targetFromX;
							targetRow["FromY"] = targetFromY;
							targetRow["ToX"] = targetToX;
							targetRow["ToY"] = targetToY;
							geometryValue = new Dictionary<string, double?>() { { "FromX", targetFromX }, { "FromY", targetFromY }, { "ToX", targetToX }, { "ToY", targetToY } };
						}
					}
				}
			}
			else
			{
				var geometryValueObj = srcValueObj as Dictionary<string, object>;
				String geometryWKT = null;
			
				// geometryWKT is declared outside the loop. A value that is neither a string nor
				// bytes keeps the previous pair's text, or null on the first pair, and that text
				// is written under this pair's key.
				if (geometryValueObj != null && geometryValueObj.Count > 0)
				{
					foreach (KeyValuePair<string, object> keyValuePair in geometryValueObj)
					{
						if (keyValuePair.Value is String)
						{
							geometryWKT = keyValuePair.Value as String;
						}
						else if (keyValuePair.Value is byte[])
						{
							geometryWKT = GeoAPIHelper.GetWKTFromWKB(keyValuePair.Value as byte[]);
						}

						// With several pairs, the last one decides the returned value.
						geometryValue = geometryWKT;
					
						//actually only 1 pair
						targetRow[keyValuePair.Key] = geometryWKT;
					}
				}
			}

			return geometryValue;
		}


		/// <summary>
		/// Maps the specified source row.
		/// </summary>
		/// <param name="sourceRow">The source row.</param>
		/// <param name="targetTable">The target table.</param>
		/// <param name="muid">The muid.</param>
		/// <returns></returns>
		public object Map(ADataRow sourceRow, IMUTable targetTable, string muid)
		{
			// Stores the geometry in the target table under muid instead of in row columns.
			// Returns it as WKB, or as the WKT text when it is not stored, or null.
			object geometryValue = null;
			var srcValueObj = GetSourceValue(sourceRow);

			if (_isCoordinateMapping)
			{
				var dicSrcValueObj = srcValueObj as Dictionary<string, object>;
				if (dicSrcValueObj != null)
				{
					//convert to double
					bool success = true;
					Dictionary<string, double?> dicTargetValue = new Dictionary<string, double?>();
					foreach (KeyValuePair<string, object> keyValuePair in dicSrcValueObj)
					{
						var srcStrValue = keyValuePair.Value == null ? string.Empty : keyValuePair.Value.ToString();
						double valueDouble;
						if (!Double.TryParse(srcStrValue, out valueDouble))
						{
							success = false;
							continue;
						}
						dicTargetValue.Add(keyValuePair.Key, valueDouble);
					}

					if (success)
					{
						if (dicTargetValue.Count == 2)
						{
							var targetX = _GetTargetValue(dicTargetValue, "X");
							var targetY = _GetTargetValue(dicTargetValue, "Y");

							// A point is built only when both X and Y are among the mapped
							// targets. SetGeometry runs only for an IMUGeomTable, but the WKB is
							// returned either way.
							if (targetX != null && targetY != null)
							{
								var point = new Point2D(targetX.Value, targetY.Value);
								var pointList = new List<Point2D>() { point };
								var nodeTable = targetTable as IMUGeomTable;
								if (nodeTable != null)
								{
									nodeTable.SetGeometry(muid, pointList);
								}

								geometryValue = GeoAPIHelper.GetWKBPoint(point);
							}
						}
						else if (dicTargetValue.Count == 4)
						{
							var targetFromX = _GetTargetValue(dicTargetValue, "FromX");
							var targetFromY = _GetTargetValue(dicTargetValue, "FromY");
							var targetToX = _GetTargetValue(dicTargetValue, "ToX");
							var targetToY = _GetTargetValue(dicTargetValue, "ToY");
							// All four line ends must be present; the list order is from-point
							// then to-point.
							if (targetFromX != null && targetToX != null && targetFromY != null && targetToY != null)
							{
								var pointList = new List<Point2D>();
								pointList.Add(new Point2D(targetFromX.Value, targetFromY.Value));
								pointList.Add(new Point2D(targetToX.Value, targetToY.Value));

								var linkTable = targetTable as IMUGeomTable;
								if (linkTable != null)
								{
									linkTable.SetGeometry(muid, pointList);
								}

								geometryValue = GeoAPIHelper.GetWKBLinePoints(pointList);
							}
						}
					}
				}
			}
			else
			{
				var geometryValueAll = srcValueObj as Dictionary<string, object>;
				if (geometryValueAll != null && geometryValueAll.Count > 0)
				{
					foreach (KeyValuePair<string, object> geometry in geometryValueAll)
					{
						// WKB bytes are read as their text, as the row overload does.
						var geometryWKT = geometry.Value is byte[] wkb ? GeoAPIHelper.GetWKTFromWKB(wkb) : geometry.Value as string;
						// Only non-empty WKT going into a geometry table is stored. Anything else
						// is returned as text, possibly null, without being stored.
						if (!string.IsNullOrEmpty(geometryWKT) && targetTable is IMUGeomTable)
						{
							//Update table values
							var tablePointList = new List<Point2D>();
							// WKT containing EMPTY stores an empty point list and leaves the
							// returned value as earlier pairs set it. Other WKT passes through
							// _GetGeometryBinary, so a multi-geometry keeps only its first member.
							if (!geometryWKT.Contains("EMPTY"))
							{
								var geometryBinary = _GetGeometryBinary(geometryWKT);
								tablePointList = GeoAPIHelper.GetGeometryFromWKB(geometryBinary);
								geometryValue = geometryBinary;
							}
							(targetTable as IMUGeomTable).SetGeometry(muid, tablePointList);
						}
						else
						{
							geometryValue = geometryWKT;
						}
					}
				}
			}
			return geometryValue;
		}


		/// <summary>
		/// Maps known table names to a geometry kind and accepts that kind or its multi form.
		/// Example: msm_Node with "MultiPoint" matches and sets expectedType to "Point". Any other
		/// table name throws, and the caller's catch reports that as invalid WKT.
		/// </summary>
		private bool _IsAmeliaTableGeometryFieldMatch(string tableName, string targetWellKnownTextGeoType, out string expectedType)
		{
			expectedType = null;

			if(tableName == "msm_Link" ||
				tableName == "msm_Weir" ||
				tableName == "msm_Pump" ||
				tableName == "msm_Valve" ||
				tableName == "msm_Orifice" ||
				tableName == "msm_CurbInlet" ||
				tableName == "msm_CatchCon" ||
				tableName == "msm_LoadPointConnection" ||
				tableName == "m_StationCon" )
			{
				expectedType = "LineString";
				return "LineString" == targetWellKnownTextGeoType || targetWellKnownTextGeoType == "MultiLineString";
			}
			else if (tableName == "msm_Node" || tableName == "m_Station" || tableName == "msm_LoadPoint")
			{
				expectedType = "Point";
				return "Point" == targetWellKnownTextGeoType || targetWellKnownTextGeoType == "MultiPoint";
			}
			else if (tableName == "msm_Catchment" )
			{
				expectedType = "Polygon";
				return "Polygon" == targetWellKnownTextGeoType || targetWellKnownTextGeoType == "MultiPolygon";
			}
			else
			{
				throw new Exception("Not supported Well-Known Text.");
			}

		}
		/// <summary>
		/// Validations the specified source row.
		/// </summary>
		/// <param name="sourceRow">The source row.</param>
		/// <param name="targetRow">The target row.</param>
		public void Validation(ADataRow sourceRow, ADataRow targetRow)
		{
			// Appends to ValidationMessage and returns nothing; the caller reads the list
			// afterwards.
			var srcValueObj = GetSourceValue(sourceRow);
			var tableName = sourceRow.Table.TableName;

			if (_isCoordinateMapping)
			{
				var dicSrcValueObj = srcValueObj as Dictionary<string, object>;
				if (dicSrcValueObj != null)
				{
					//all source must be double, otherwise return null
					foreach (KeyValuePair<string, object> keyValuePair in dicSrcValueObj)
					{
						var srcStrValue = keyValuePair.Value == null ? string.Empty : keyValuePair.Value.ToString();
						string sMsg = null;
						// Empty values, including DBNull, whose text is empty, get the
						// can't-be-empty message. Non-numeric values get the type-mismatch
						// message. Both name the source through _FindSrc.
						if (!string.IsNullOrEmpty(srcStrValue))
						{
							double valueDouble;
							if (!Double.TryParse(srcStrValue, out valueDouble))
							{
								//failed
								var targetColumn = keyValuePair.Key;
								var sourceCol = _FindSrc(targetColumn);

								sMsg = string.Format(Resources.GeoMapping_convert_failed, sourceCol, tableName, Resources.GeoMapping_type_is_mismatched);
							}
						}
						else
						{
							var targetColumn = keyValuePair.Key;
							var sourceCol = _FindSrc(targetColumn);

							sMsg = string.Format(Resources.GeoMapping_convert_failed, sourceCol, tableName, Resources.GeoMapping_GeoX_can_t_be_empty);
						}
						if (!string.IsNullOrEmpty(sMsg))
						{
							var vm = new ValidationMessage(MsgPriority.Error, sMsg, sourceRow.Table.TableName, "Geometry");
							// Added directly, without the merge in _AddValidationMessage, so each
							// failing value of each row gives its own message.
							_validationMsg.Add(vm);
						}
					}
				}
			}
			else
			{
				var geometryValueAll = srcValueObj as Dictionary<string, object>;
				if (geometryValueAll != null && geometryValueAll.Count > 0)
				{
					try
					{
						//validation geometry WKT
						foreach (KeyValuePair<string, object> geometry in geometryValueAll)
						{

							// Byte values are not strings, so they are skipped here.
							var geometryWKT = geometry.Value as string;
							if (!string.IsNullOrEmpty(geometryWKT) && !geometryWKT.Contains("EMPTY"))
							{
								// The result is discarded; only an exception from it matters,
								// which the catch below turns into a message.
								ImportGeoApi.GetServiceGeometryType(geometryWKT);
							}
						}
					}
					catch (Exception)
					{
						// The message quotes the first pair's key and value whichever pair failed.
						// A null muid is passed, so repeats for the same table and field merge
						// into one message.
						var msg = string.Format(Resources.GeoMapping_convert_failed2, geometryValueAll.Keys.First(), null, tableName, Resources.GeoMapping_Well_known_text_is_not_valid, geometryValueAll.Values.First());
						var vm = new ValidationMessage(MsgPriority.Error, msg, sourceRow.Table.TableName, "Geometry");
						_AddValidationMessage(vm, null);
					}
				}
			}
		}


		/// <summary>
		/// Validations the specified source row.
		/// </summary>
		/// <param name="sourceRow">The source row.</param>
		/// <param name="targetTable">The target table.</param>
		/// <param name="muid">The muid.</param>
		public void Validation(ADataRow sourceRow, IMUTable targetTable, string muid)
		{
			// Runs the same checks as the row overload, but every message is merged by table and
			// field with the muid recorded. In geometry mode the WKT kind must also suit the
			// target table.
			var srcValueObj = GetSourceValue(sourceRow);
			var tableName = targetTable.TableName;
			if (_isCoordinateMapping)
			{
				var dicSrcValueObj = srcValueObj as Dictionary<string, object>;
				if (dicSrcValueObj != null)
				{
					//all source must be double, otherwise return null
					foreach (KeyValuePair<string, object> keyValuePair in dicSrcValueObj)
					{
						var srcStrValue = keyValuePair.Value == null || keyValuePair.Value == DBNull.Value ? string.Empty : keyValuePair.Value.ToString();
						string sMsg = null;
						if (!string.IsNullOrEmpty(srcStrValue))
						{
							double valueDouble;
							if (!Double.TryParse(srcStrValue, out valueDouble))
							{
								//failed
								var targetColumn = keyValuePair.Key;
								var sourceCol = _FindSrc(targetColumn);

								sMsg = string.Format(Resources.GeoMapping_convert_failed, sourceCol, tableName, Resources.GeoMapping_type_is_mismatched);
							}
						}
						else
						{
							var targetColumn = keyValuePair.Key;
							var sourceCol = _FindSrc(targetColumn);

							sMsg = string.Format(Resources.GeoMapping_convert_failed, sourceCol, tableName, Resources.GeoMapping_GeoX_can_t_be_empty);
						}

						if (!string.IsNullOrEmpty(sMsg))
						{
							var vm = new ValidationMessage(MsgPriority.Error, sMsg, sourceRow.Table.TableName, "Geometry");
							_AddValidationMessage(vm, muid);
						}
					}
				}
			}
			else
			{
				var geometryValueAll = srcValueObj as Dictionary<string, object>;
				if (geometryValueAll != null && geometryValueAll.Count > 0)
				{
					try
					{
						//validation geometry WKT
						foreach (KeyValuePair<string, object> geometry in geometryValueAll)
						{
							var geometryWKT = geometry.Value as string;

							if (!string.IsNullOrEmpty(geometryWKT) && !geometryWKT.Contains("EMPTY"))
							{
								//validate field WKT matches geometry field
								var geometryType = ImportGeoApi.GetServiceGeometryType(geometryWKT);
								string expectedType;
								if (!_IsAmeliaTableGeometryFieldMatch(targetTable.TableName, geometryType, out expectedType))
								{
									// The resource text is extended with {1} and {2}; {0} is
									// filled with the muid.
									var msg = string.Format(Resources.GeoMapping_GeometryField_Type_Mismatch + " Expected type is {1}, Actual type is {2}", muid, expectedType, geometryType);
									var vm = new ValidationMessage(MsgPriority.Error, msg);
									_AddValidationMessage(vm, muid);
								}
								else
								{
									// The result is discarded; only an exception from this
									// conversion matters, reported by the catch below.
									GeoAPIHelper.GetWKBFromWKT(geometryWKT);
								}
							}
						}
					}
					catch (Exception)
					{
						var msg = string.Format(Resources.GeoMapping_convert_failed2, geometryValueAll.Keys.First(), muid, tableName, Resources.GeoMapping_Well_known_text_is_not_valid, geometryValueAll.Values.First());
						var vm = new ValidationMessage(MsgPriority.Error, msg, sourceRow.Table.TableName, "Geometry");
						_AddValidationMessage(vm, muid);
					}
				}
			}
		}
	}
}
