/*
 * Moves rows from one source table into one target table through a group of column mappings. The
 * target is either a model container, which is imported into, or a plain data set, which is
 * exported or converted into. Map runs fixed steps: it checks and initializes the primary,
 * geometry and field mappings, reduces the source with the filter, sort and distinct expressions
 * in _PreHandlingSource, then writes rows through _ImportData or _ExportOrConvert. Validation
 * follows the same route, gathers errors in the shared _validationMsg list and calls the mappings'
 * Validation on each row. Link MUIDs whose geometry is mapped during import are kept in
 * _linkGeoUpdatedMuids, so that PostProcess can later rebuild node connectivity and create missing
 * nodes through _JoinLink.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Interface.EventArgs;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.Infrastructure.Interface.Enum;
using LANNOLOR.Amelia.SharedComponents;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.Properties;
using LANNOLOR.Amelia.Tools.ImportUI.Data;
using LANNOLOR.Math.Expression;
using GeoAPI.Geometries;
using GisSharpBlog.NetTopologySuite.Geometries;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    /// <summary>
    /// Class MappingGroup.
    /// </summary>
    public class MappingGroup
    {
        /// <summary>
        /// Occurs when [row data handled].
        /// </summary>
        public event EventHandler<MappingRowDataHandledEventArgs> RowDataHandled;

        /// <summary>
        /// Field _primaryMapping.
        /// </summary>
        private Mapping _primaryMapping;
        /// <summary>
        /// Field _mappings.
        /// </summary>
        private List<Mapping> _mappings = new List<Mapping>();
        /// <summary>
        /// field of _linkGeoUpdatedMuids
        /// </summary>
        private readonly List<string> _linkGeoUpdatedMuids = new List<string>();
        /// <summary>
        /// Field _validationMsg.
        /// </summary>
        private readonly List<ValidationMessage> _validationMsg = new List<ValidationMessage>();
        /// <summary>
        /// Converter
        /// </summary>
        private readonly Converter _converter;

        /// <summary>
        /// Defines the FilterExpression
        /// </summary>
        public string FilterExpression { get; set; }

        /// <summary>
        /// Defines the SortExpression
        /// </summary>
        public string SortExpression { get; set; }

        /// <summary>
        /// Defines the DistinctExpression
        /// </summary>
        public string DistinctExpression { get; set; }

        /// <summary>
        /// Defines the TransferMode
        /// </summary>
        public TransferMode TransferMode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MappingGroup"/> class.
        /// </summary>
        /// <param name="converter">The converter<see cref="Converter"/></param>
        public MappingGroup(Converter converter)
        {
            // The converter is kept for every later call: it supplies the tracer used for timing
            // logs, the renamed-MUID cache, the job variables and the geometry and job-variable
            // switches read during validation.
            _converter = converter;
        }

        /// <summary>
        /// Gets or sets the PrimaryMapping.
        /// </summary>
        public Mapping PrimaryMapping
        {
            // The primary mapping is initialized and used by Map and by both validations. When it
            // is null, import inserts every row under a MUID taken from CreateRowData, and Append
            // is the only transfer mode accepted for importing.
            get => _primaryMapping;
            set => _primaryMapping = value;
        }

        /// <summary>
        /// Gets or sets the GeometryMapping
        /// </summary>
        public GeoMapping GeometryMapping { get; set; }

        /// <summary>
        /// Gets the EffectedImportedDataCount
        /// </summary>
        public int EffectedImportedDataCount { get; private set; }

        /// <summary>
        /// Gets or sets the Mappings.
        /// </summary>
        public List<Mapping> Mappings
        {
            // The list is applied in order, after the primary and geometry mappings, for every
            // row. Assigning through the setter replaces the whole list the group works on.
            get => _mappings;
            set => _mappings = value;
        }

        /// <summary>
        /// Gets or sets the SourceTableName.
        /// </summary>
        public string SourceTableName { get; set; }

        /// <summary>
        /// Gets or sets the TargetTableName.
        /// </summary>
        public string TargetTableName { get; set; }

        /// <summary>
        /// Gets or sets the CountLimit.
        /// </summary>
        public int? CountLimit { get; set; }

        /// <summary>
        /// Gets the ValidationMessage.
        /// </summary>
        public List<ValidationMessage> ValidationMessage => _validationMsg;

        /// <summary>
        /// The GetDistinctColumnNames
        /// </summary>
        /// <param name="distinctExpr">The distinctExpr<see cref="string"/></param>
        /// <returns>The <see cref="string[]"/></returns>
        public static string[] GetDistinctColumnNames(string distinctExpr)
        {
            // Splits a comma-separated distinct expression into column names and trims only space
            // characters, so "Name, Type ,Id" gives Name, Type and Id. Calling Split on a null
            // expression throws a NullReferenceException.
            string[] line = distinctExpr.Split(',');
            return line.Select(col => col.Trim(' ')).ToArray();
        }

        /// <summary>
        /// The _GetCoordinateFieldsName
        /// </summary>
        /// <param name="table">The table<see cref="IMUTable"/></param>
        /// <returns>The <see cref="IEnumerable{string}"/></returns>
        private IEnumerable<string> _GetCoordinateFieldsName(IMUTable table)
        {
            // Gives the coordinate column names that _PreHandlingSource adds after the geometry
            // column. Rows are filled by position, so this order has to match the order in which
            // _GetCoordinateSourceValue adds its values.
            List<string> fields = new List<string>();
            // A table that is not a geometry table, or a geometry table that is neither a point
            // nor a link table, gets an empty list, so no coordinate columns are added for it.
            if (!(table is IMUGeomTable))
            {
                return fields;
            }
            if (FunctionHelper.IsPointGeoTable(table.TableName))
            {
                fields.Add("X");
                fields.Add("Y");
            }
            else if (FunctionHelper.IsLinkGeoTable(table.TableName))
            {
                fields.Add("FromX");
                fields.Add("FromY");
                fields.Add("ToX");
                fields.Add("ToY");
            }
            return fields;
        }

        /// <summary>
        /// The _GetCoordinateSourceValue; a row without geometry gives no values
        /// </summary>
        /// <param name="table">The table<see cref="IMUTable"/></param>
        /// <param name="geoData">The geoData<see cref="byte[]"/></param>
        /// <returns>The <see cref="Dictionary{string, double}"/></returns>
        private Dictionary<string, double> _GetCoordinateSourceValue(IMUTable table, byte[] geoData)
        {
            // Decodes one WKB geometry into source coordinates converted to user units. The keys
            // are the names _GetCoordinateFieldsName gives, so the values can be appended to a row
            // in column order.
            Dictionary<string, double> values = new Dictionary<string, double>();
            // A null blob, or a table that is not a geometry table, gives an empty dictionary.
            // _PreHandlingSource then appends no coordinate values, and DataRowCollection.Add
            // leaves those trailing columns at their default values.
            if (!(table is IMUGeomTable) || geoData == null)
            {
                return values;
            }
            if (FunctionHelper.IsPointGeoTable(table.TableName))
            {
                Point2D pointIn = GeoAPIHelper.GetPointFromWKB(geoData);
                values.Add("X", GeoAPIHelper.ConvertGeoCoordicateToUserUnit(pointIn.X));
                values.Add("Y", GeoAPIHelper.ConvertGeoCoordicateToUserUnit(pointIn.Y));
            }
            else if (FunctionHelper.IsLinkGeoTable(table.TableName))
            {
                var points = GeoAPIHelper.GetLinePointsFromWKB(geoData);
                // Only a line with exactly two points yields From and To values. A polyline with
                // three or more vertices gives none, so its coordinate columns stay empty in the
                // source table.
                if (points.Count == 2)
                {
                    values.Add("FromX", GeoAPIHelper.ConvertGeoCoordicateToUserUnit(points[0].X));
                    values.Add("FromY", GeoAPIHelper.ConvertGeoCoordicateToUserUnit(points[0].Y));
                    values.Add("ToX", GeoAPIHelper.ConvertGeoCoordicateToUserUnit(points[1].X));
                    values.Add("ToY", GeoAPIHelper.ConvertGeoCoordicateToUserUnit(points[1].Y));
                }
            }
            return values;
        }

        /// <summary>
        /// The _PreHandlingSource
        /// </summary>
        /// <param name="aSrcDt">The aSrcDt<see cref="ADataTable"/></param>
        /// <returns>The <see cref="ADataTable"/></returns>
        private ADataTable _PreHandlingSource(ADataTable aSrcDt)
        {
            //Defines a data table for query expression evaluation
            DataTable dtSource;
            // Turns the source into a System.Data.DataTable so that DataView can evaluate the
            // filter, sort and distinct expressions, then returns the reduced rows wrapped in a
            // new ADataTable. A model table is copied column by column. Any other source must
            // already hold a DataTable, otherwise the method returns null.
            if (aSrcDt.Data is IMUTable)
            {
                var msmTable = (IMUTable) aSrcDt.Data;
                dtSource = new DataTable(SourceTableName);
                List<string> fieldNames = new List<string>();
                for (int i = 0; i < msmTable.Columns.Count; i++)
                {
                    var columnDefinition = msmTable.Columns[i];
                    // Derived and hidden columns are left out, so filter and sort expressions can
                    // only name stored, visible fields. fieldNames keeps the same order as the
                    // columns added, which the positional row fill below relies on.
                    if (!columnDefinition.IsDerived && !columnDefinition.IsHiddenColumn)
                    {
                        fieldNames.Add(columnDefinition.Field);
                        var dcLevel = new DataColumn(columnDefinition.Field,
                            DbAndSystemTypeConvertor.DbType2SystemType(columnDefinition.DbType));
                        dtSource.Columns.Add(dcLevel);
                    }
                }
                //Geo mapping
                Dictionary<string, byte[]> geometries = null;
                Dictionary<string, Dictionary<string, double>> geoSourceValues = null;
                if (msmTable is IMUGeomTable)
                {
                    // The geometry column and the coordinate columns come after the regular
                    // fields. Each row therefore has the layout: field values, then WKB bytes,
                    // then X/Y or FromX/FromY/ToX/ToY.
                    DataColumn colGeo = new DataColumn("geometry", typeof(byte[]));
                    dtSource.Columns.Add(colGeo);
                    // All geometries of the table are read in one query and decoded into
                    // coordinates once, keyed by MUID, rather than fetched row by row.
                    geometries = ((BaseDataSource) msmTable.DataTables.DataSource).GetMuidGeometriesWhereAndOrdered(
                        msmTable.TableName, null, null, true, null);
                    IEnumerable<string> geoFields = _GetCoordinateFieldsName(msmTable);
                    foreach (string geoField in geoFields)
                    {
                        DataColumn c = new DataColumn(geoField, typeof(double));
                        dtSource.Columns.Add(c);
                    }
                    // geoSourceValues is projected from the same geometry dictionary, so its MUID
                    // keys are exactly those of geometries.
                    geoSourceValues = geometries.ToDictionary(pair => pair.Key,
                        geo => _GetCoordinateSourceValue(msmTable, geo.Value));
                }
                // Each entry holds one MUID's values in fieldNames order. That same list is
                // extended in place with the geometry and coordinates, and then becomes the row's
                // item array.
                Dictionary<string, List<object>> objectsForMUIDs = msmTable.GetMuidAndFieldsWhereOrder(fieldNames);

                foreach (KeyValuePair<string, List<object>> pair in objectsForMUIDs)
                {
                    var values = pair.Value;
                    if (geometries != null)
                    {
                        // The dictionary indexer throws KeyNotFoundException if a MUID from the
                        // field query has no entry in the geometry query result.
                        values.Add(geometries[pair.Key]);
                    }
                    if (geoSourceValues != null)
                    {
                        values.AddRange(geoSourceValues[pair.Key].Values.Cast<object>());
                    }
                    // Rows are filled by position, so the count and order of the values must match
                    // the columns added above. A shorter array, such as one from a row without
                    // geometry, leaves the trailing columns at their default values.
                    dtSource.Rows.Add(values.ToArray());
                }
            }
            else
            {
                // Sources that are not model tables are used as they are. A source whose data is
                // not a DataTable leaves dtSource null, and the method returns null.
                dtSource = aSrcDt.Data as DataTable;
            }
            if (dtSource == null)
            {
                return null;
            }
            // Filter and sort are applied only when the validator accepts them for this table. An
            // invalid expression is silently ignored here and is reported only by the Validation
            // methods.
            DataView defaultView = dtSource.DefaultView;
            //Filter
            if (!string.IsNullOrEmpty(FilterExpression) &&
                SQLValidation.IsFilterExpressionValid(dtSource, FilterExpression, out _))
            {
                defaultView.RowFilter = FilterExpression;
            }
            //Sort
            if (!string.IsNullOrEmpty(SortExpression) &&
                SQLValidation.IsSortExpressionValid(dtSource, SortExpression, out _))
            {
                defaultView.Sort = SortExpression;
            }
            // ToTable materializes the filtered and sorted view, so the steps after it work on a
            // new table and not on dtSource.
            DataTable temp = defaultView.ToTable();
            //Distinct
            DataTable tempClone = temp.Clone();
            // The schema-only clone above is filled with the distinct rows below. Without a valid
            // distinct expression, the filtered and sorted table is returned as it is.
            if (string.IsNullOrEmpty(DistinctExpression) ||
                !SQLValidation.IsDistinctExpressionValid(dtSource, DistinctExpression, out _))
            {
                return new ADataTable(temp);
            }
            string[] distinctColumNames = GetDistinctColumnNames(DistinctExpression);
            Dictionary<DistinctDataMapping, object[]> distinctDataMappings =
                new Dictionary<DistinctDataMapping, object[]>();
            // Each row is keyed by a DistinctDataMapping built from the named columns, and only
            // the first row seen for each key, as DistinctDataMapping compares them, is kept.
            // Because sorting already happened, the sort order decides which of several duplicates
            // survives.
            foreach (DataRow row in temp.Rows)
            {
                DistinctDataMapping dtDataMap = new DistinctDataMapping(row, distinctColumNames);
                if (!distinctDataMappings.ContainsKey(dtDataMap))
                {
                    distinctDataMappings.Add(dtDataMap, row.ItemArray);
                }
            }
            // The kept item arrays are copied into the clone, which has the same columns as temp,
            // in the dictionary's enumeration order.
            foreach (KeyValuePair<DistinctDataMapping, object[]> dt in distinctDataMappings)
            {
                tempClone.Rows.Add(dt.Value);
            }
            temp = tempClone;
            return new ADataTable(temp);
        }

        /// <summary>
        /// The _ExportOrConvert
        /// </summary>
        /// <param name="dtSource">The dtSource<see cref="ADataTable"/></param>
        /// <param name="dataTableTarget">The dataTableTarget<see cref="ADataTable"/></param>
        private void _ExportOrConvert(ADataTable dtSource, ADataTable dataTableTarget)
        {
            // Builds one target row per source row by running the primary mapping, then the
            // geometry mapping, then each field mapping on the same pair of rows. A null
            // CountLimit never stops the loop, because comparing an int with a null int? is false.
            // A CountLimit of 0 maps nothing.
            int count = 0;
            foreach (ADataRow dataRowSource in dtSource.Rows)
            {
                if (count >= CountLimit)
                {
                    return;
                }
                ADataRow dataRowTarget = dataTableTarget.NewRow();
                _primaryMapping?.Map(dataRowSource, dataRowTarget);
                GeometryMapping?.Map(dataRowSource, dataRowTarget);
                foreach (Mapping mapping in _mappings)
                {
                    mapping.Map(dataRowSource, dataRowTarget);
                }
                count++;
            }
        }
        /// <summary>
        /// The OnRowDataHandled
        /// </summary>
        /// <param name="description">The description<see cref="string"/></param>
        /// <param name="index">The index<see cref="int"/></param>
        /// <param name="totalCount">The totalCount<see cref="int"/></param>
        protected void OnRowDataHandled(string description, int index, int totalCount)
        {
            // Only the row index reaches the event arguments. The description and totalCount
            // parameters are accepted but not passed on, so handlers cannot read them from args.
            // The ?. call does nothing when no handler is attached.
            MappingRowDataHandledEventArgs args = new MappingRowDataHandledEventArgs(index);
            this.RowDataHandled?.Invoke(this, args);
        }

        /// <summary>
        /// The _ImportData
        /// </summary>
        /// <param name="dtTable">The dtTable<see cref="ADataTable"/></param>
        /// <param name="dataSourceTarget">The dataSourceTarget<see cref="IDataTableContainer"/></param>
        /// <param name="infos">The infos<see cref="List{CommandResultInfo}"/></param>
        private void _ImportData(ADataTable dtTable, IDataTableContainer dataSourceTarget,
            out List<CommandResultInfo> infos)
        {
            // Writes every filtered source row into the target model table. For each row it uses
            // the primary key and TransferMode to decide whether to skip the row, update an
            // existing MUID, insert under the key itself, or insert under a renamed MUID. Geometry
            // results and changes to existing rows are returned as CommandResultInfo entries. In
            // Sync mode, rows that no source row matched are deleted at the end.
            int count = 0;
            int totalRowCount = dtTable.Rows.Count;
            // The target model table is looked up once. Row inserts, MUID creation and SetValues
            // for every row all go through it.
            IMUTable targetTable = dataSourceTarget.GetCSTable(TargetTableName);
            infos = new List<CommandResultInfo>();
            bool isLinkGeoTable = FunctionHelper.IsLinkGeoTable(TargetTableName);
            using (_converter.Tracer.StartTrace("General"))
            {
                // dataMuids holds the target's MUIDs across all alternatives, while dataMuidSet
                // holds only the MUIDs returned by the altid query. The code below tells apart a
                // MUID that exists in some alternative from one that is in the altid result.
                var muids = ((BaseDataSource) dataSourceTarget.DataSource).GetMUIDsForAllAlternatives(TargetTableName);
                HashSet<string> dataMuids = new HashSet<string>(muids);
                var dataAltIds =
                    ((BaseDataSource) dataSourceTarget.DataSource).GetMuidIntFieldsWhereAndOrdered(TargetTableName,
                        "altid", null, null, true);
                HashSet<string> dataMuidSet = new HashSet<string>(dataAltIds.Keys);
                // dataMuidAltIdMap starts as a copy of the altid result and loses each MUID that a
                // source row matches. Whatever remains after the loop is what Sync mode deletes.
                var dataMuidAltIdMap = new Dictionary<string, int?>(dataAltIds);
                _converter.Tracer.LogWriter.Write($"Mapping {totalRowCount} * {Mappings.Count} rows...");
                // The two totals split elapsed time between the MUID check phase and the mapping
                // phase. After the loop they are logged in seconds by dividing by 1000.
                // ElapsedMilliseconds truncates, so a row that takes under a millisecond adds
                // zero.
                double checkTotalDuration = 0;
                double mappingTotalDuration = 0;
                Stopwatch w = Stopwatch.StartNew();
                for (int i = 0; i < totalRowCount; i++)
                {
                    // Stops the import once CountLimit rows have been written. Skipped rows do not
                    // count toward the limit.
                    if (count >= CountLimit)
                    {
                        return;
                    }
                    //Init Variable
                    ADataRow dataRowSource = dtTable.Rows[i];

                    // w is restarted for each row so that its check time and mapping time are
                    // added separately. needToInsert stays true unless the row turns out to update
                    // a MUID that already exists.
                    w.Restart();
                    string muid = null;
                    bool needToInsert = true;
                    // With a primary mapping, the key decides the row's MUID. Without one, each
                    // row is inserted under the MUID of the row data created for it.
                    if (_primaryMapping != null)
                    {
                        //Hanlde primary key check
                        object primaryKey = _primaryMapping.GetSourceValue(dataRowSource);
                        var mapValue = primaryKey != null ? primaryKey.ToString() : null;
                        // hadValue means the key is a MUID in some alternative. Because && binds
                        // tighter than ||, the row is skipped when Replace mode finds no such
                        // MUID, or when Append mode finds the key both there and in the altid
                        // result. For example, in Replace mode a key N5 that is absent from the
                        // target is skipped, while in Append mode the same key is inserted. A null
                        // key never counts as present.
                        bool hadValue = mapValue != null && dataMuids.Contains(mapValue);
                        //Write to replace, but dataRow not exit,Then this row should be skipped
                        if (!hadValue && TransferMode == TransferMode.Replace ||
                            hadValue && TransferMode == TransferMode.Append && dataMuidSet.Contains(mapValue))
                        {
                            //record the row that has been handled.
                            OnRowDataHandled(SourceTableName, i, totalRowCount);
                            // The skipped key is dropped from the unmatched map. The row has
                            // already fired RowDataHandled, so progress still reaches
                            // totalRowCount.
                            if (mapValue != null && dataMuidAltIdMap.ContainsKey(mapValue))
                            {
                                dataMuidAltIdMap.Remove(mapValue);
                            }
                            continue;
                        }
                        //Check the dataRow existed.
                        if (!dataMuidSet.Contains(mapValue))
                        {
                            // The key is not in the altid result, so a target row has to be
                            // created. The key itself is tried first as the new MUID.
                            muid = mapValue;
                            // If the key already exists as a MUID in another alternative, it is
                            // prefixed with the active scenario name. For example, key N1 in
                            // scenario Plan becomes Plan_N1.
                            if (dataMuids.Contains(muid))
                            {
                                //muid specified by primary key is existed.
                                IScenarioManager scenarioManager = dataSourceTarget.DataSource.ScenarioManager;
                                string actScenario = scenarioManager.ActiveScenario.Name;
                                muid = $"{actScenario}_{muid}";
                                if (dataMuidSet.Contains(muid))
                                {
                                    // The key has been given this MUID already, so the row is
                                    // updated and not inserted again.
                                    needToInsert = false;
                                    // The rename from the original key to the MUID is cached on
                                    // the converter. The MUID also leaves the unmatched map, so
                                    // Sync mode does not delete the row it has just updated.
                                    _converter.AddRenamedMuidToCache(targetTable, mapValue, muid);
                                    dataMuidAltIdMap.Remove(muid);
                                }
                                else if (muid.Length < 40 && !dataMuids.Contains(muid))
                                {
                                    // A renamed MUID is used as it is only when it is shorter than
                                    // 40 characters and unused in every alternative. Both sets are
                                    // updated so that a later source row with the same key finds
                                    // the row.
                                    targetTable.Insert(targetTable.CreateRowData(muid), null, true);
                                    _converter.AddRenamedMuidToCache(targetTable, mapValue, muid);
                                    dataMuidSet.Add(muid);
                                    dataMuids.Add(muid);
                                }
                                else
                                {
                                    // In every other case the table generates a unique MUID, for
                                    // example when the scenario prefix makes the name 40
                                    // characters or longer. The key's rename to it is still
                                    // cached.
                                    muid = targetTable.CreateUniqueMuid();
                                    targetTable.Insert(targetTable.CreateRowData(muid), null, true);
                                    _converter.AddRenamedMuidToCache(targetTable, mapValue, muid);
                                    dataMuidSet.Add(muid);
                                    dataMuids.Add(muid);
                                }
                            }
                            else
                            {
                                // The key is new to every alternative, so it becomes the MUID
                                // unchanged. Adding it to both sets makes a repeated key in a
                                // later source row match this row rather than insert it again.
                                targetTable.Insert(targetTable.CreateRowData(muid), null, true);
                                dataMuidSet.Add(muid);
                                dataMuids.Add(muid);
                            }
                        }
                        else
                        {
                            // The key is already in the altid result: the existing row is updated,
                            // nothing is inserted, and the key leaves the unmatched map so that
                            // Sync mode keeps the row.
                            muid = mapValue;
                            needToInsert = false;
                            if (dataMuidAltIdMap.ContainsKey(mapValue))
                            {
                                dataMuidAltIdMap.Remove(mapValue);
                            }
                        }
                    }
                    else
                    {
                        // CreateRowData gets a null MUID here. The MUID of the returned row data
                        // is then used for the insert and for all following mapping writes on this
                        // row.
                        var data = targetTable.CreateRowData(muid);
                        muid = data.MUID;
                        targetTable.Insert(data, null, true);
                    }
                    checkTotalDuration += w.ElapsedMilliseconds;
                    //Do mappings one by one
                    count++;
                    // The check phase ends here. The stopwatch restarts so that the geometry and
                    // field mappings are timed as the mapping phase.
                    w.Restart();
                    //Geometry mapping
                    if (GeometryMapping != null)
                    {
                        // For a link target, each MUID whose geometry is mapped is remembered for
                        // PostProcess, which later rebuilds its node connectivity.
                        if (isLinkGeoTable)
                        {
                            _linkGeoUpdatedMuids.Add(muid);
                        }
                        // The geometry result is logged as a SetGeometry entry for new and
                        // existing rows alike, unlike field values, which are logged only for
                        // updates.
                        var resultGeo = GeometryMapping.Map(dataRowSource, targetTable, muid);
                        var geoInfo = new CommandResultInfo(DbAction.SetGeometry, muid, "geometry", resultGeo);
                        infos.Add(geoInfo);
                    }
                    // Field mapping results are collected by target column and written with one
                    // SetValues call. Mappings without a target column still run Map but write
                    // nothing here. Two mappings with the same target column make Dictionary.Add
                    // throw ArgumentException.
                    Dictionary<string, object> fieldValueMap = new Dictionary<string, object>();
                    foreach (Mapping mapping in _mappings)
                    {
                        var result = mapping.Map(dataRowSource, targetTable, muid);
                        if (!string.IsNullOrEmpty(mapping.TargetColumn))
                        {
                            fieldValueMap.Add(mapping.TargetColumn, result);
                        }
                    }
                    // Nothing is written when no mapping has a target column, or when the target
                    // table lookup returned null.
                    if (fieldValueMap.Count > 0 &&targetTable != null)
                    {
                        targetTable.SetValues(muid, fieldValueMap, true);
                        //Log
                        if (!needToInsert)
                        {
                            // Set entries are added only when an existing row was updated. Rows
                            // inserted in this loop produce no field entries in infos.
                            infos.AddRange(fieldValueMap.Select(fieldValuePair =>
                                new CommandResultInfo(DbAction.Set, muid, fieldValuePair.Key, fieldValuePair.Value)));
                        }
                    }
                    
                    mappingTotalDuration += w.ElapsedMilliseconds;
                    // Each inserted or updated row counts once. Sync deletions are added to the
                    // count after the loop.
                    EffectedImportedDataCount++;
                    //record the row that has been handled.
                    OnRowDataHandled(SourceTableName, i, totalRowCount);
                }
                // in sync mode, delete the no-needed data in the target table.
                if (TransferMode == TransferMode.Sync && _primaryMapping != null && dataMuidAltIdMap.Count > 0)
                {
                    // The remaining entries become FakeData objects that carry the MUID and its
                    // altid for MultiDelete. Entries with a null altid are not deleted, yet every
                    // remaining entry is still added to EffectedImportedDataCount.
                    var fakes = new List<IMUData>();
                    foreach (KeyValuePair<string, int?> altIdMap in dataMuidAltIdMap)
                    {
                        if (altIdMap.Value != null)
                        {
                            fakes.Add(new FakeData(altIdMap.Key, altIdMap.Value.Value));
                        }
                    }

                    ((BaseDataSource) dataSourceTarget.DataSource).MultiDelete(TargetTableName, fakes, null);
                    EffectedImportedDataCount += dataMuidAltIdMap.Count;
                }
                _converter.Tracer.LogWriter.Write(
                    $"Mapping {totalRowCount} * {Mappings.Count} rows statistic CheckMuidTime = {checkTotalDuration/1000}, MappingTime = {mappingTotalDuration/1000}");
            }
        }

        /// <summary>
        /// The Map
        /// </summary>
        /// <param name="dataSetSource">The dataSetSource<see cref="ADataSet"/></param>
        /// <param name="dataSourceTarget">The dataSourceTarget<see cref="ADataSet"/></param>
        /// <param name="outInfo">The outInfo<see cref="object"/></param>
        public void Map(ADataSet dataSetSource, ADataSet dataSourceTarget, out object outInfo)
        {
            // Runs one transfer for this group. A target whose data is an IDataTableContainer is
            // imported into; any other target is treated as export or conversion into a data set.
            // The mappings are initialized against the original source and target tables, and then
            // map rows taken from the filtered copy.
            outInfo = null;
            bool isImporting = dataSourceTarget.Data is IDataTableContainer;
            ADataTable targetTable = dataSourceTarget.GetDataTable(TargetTableName);
            ADataTable sourceTable = dataSetSource.GetDataTable(SourceTableName);
            if (_primaryMapping == null)
            {
                //Now for import engine, if the user don't set the primary mapping,just ignore it and just insert new rows.
                if (isImporting && TransferMode != TransferMode.Append)
                {
                    // Without a primary mapping, importing is accepted only in Append mode, where
                    // every row is inserted. Export and conversion accept a missing primary
                    // mapping in any mode.
                    throw new Exception("The primary key mapping is not specified.");
                }
            }
            else
            {
                // The primary mapping must target the MUID column. Both sides are lower-cased
                // before the comparison, so Muid or muid are accepted too.
                if (_primaryMapping.TargetColumn.ToLower() != "MUID".ToLower())
                {
                    throw new Exception("The Amelia database primary key column is invalid.");
                }
                _primaryMapping.Initialize(sourceTable, targetTable);
            }

            if (GeometryMapping != null)
            {
                GeometryMapping.Initialize(sourceTable, targetTable);
            }
            foreach (Mapping mapping in _mappings)
            {
                mapping.Initialize(sourceTable, targetTable);
            }
            ADataTable dtTable = _PreHandlingSource(sourceTable);
            // The affected count is reset only here, so it describes the last Map call. Export and
            // conversion leave it at zero.
            EffectedImportedDataCount = 0;
            if (isImporting)
            {
                _ImportData(dtTable, dataSourceTarget.Data as IDataTableContainer, out var infos);
                outInfo = infos;
            }
            else
            {
                // When the export target has no table of that name yet, one is built from the
                // mapping target columns and added to the target data set before any rows are
                // mapped.
                if (targetTable == null)
                {
                    targetTable = _CreateTargetTable();
                    dataSourceTarget.AddTable(targetTable);
                }
                _ExportOrConvert(dtTable, targetTable);
            }
        }

        /// <summary>
        /// The _GetMatchedTargetGeometryField
        /// </summary>
        /// <param name="coordinateField">The coordinateField<see cref="string"/></param>
        /// <returns>The <see cref="List{string}"/></returns>
        private List<string> _GetMatchedTargetGeometryField(string coordinateField)
        {
            // Returns the sibling coordinate names that must be mapped together with the given
            // one: Y gives [X], and FromY gives [FromX, ToX, ToY]. Any other name returns null, so
            // callers pass only coordinate names.
            List<string> matchedTarget = null;
            List<string> retWithStart = new List<string>() { "X", "Y" };
            List<string> retFromTo = new List<string> { "FromX", "FromY", "ToX", "ToY" };

            switch (coordinateField)
            {
                case "X":
                case "Y":
                    retWithStart.Remove(coordinateField);
                    matchedTarget = retWithStart;
                    break;
                case "FromX":
                case "FromY":
                case "ToX":
                case "ToY":
                    retFromTo.Remove(coordinateField);
                    matchedTarget = retFromTo;
                    break;
            }
            return matchedTarget;
        }

        /// <summary>
        /// The _GetFieldDataType
        /// </summary>
        /// <param name="targetTable">The table<see cref="IMUTable"/></param>
        /// <param name="field">The field<see cref="string"/></param>
        /// <returns>The <see cref="DbType"/></returns>
        private DbType _GetFieldDataType(IMUTable targetTable, string field)
        {
            // Coordinate names are typed as Double and geometry as String. Any other name is
            // looked up case-insensitively in the target columns, and the first match wins. An
            // unknown field, or a null table, falls back to String.
            DbType dbType = DbType.String;
            if (targetTable == null)
            {
                return dbType;
            }
            if (field == "X" || field == "Y" || field == "FromX" || field == "FromY" || field == "ToX" || field == "ToY")
            {
                dbType = DbType.Double;
            }
            else if (field == "geometry")
            {
                dbType = DbType.String;
            }
            else
            {
                for (int i = 0; i < targetTable.Columns.Count; i++)
                {
                    var columnDefinition = targetTable.Columns[i];
                    if (string.Equals(columnDefinition.Field, field, StringComparison.OrdinalIgnoreCase))
                    {
                        dbType = columnDefinition.DbType;
                        break;
                    }
                }
            }
            return dbType;
        }

        /// <summary>
        /// The _CreateTargetTable
        /// </summary>
        /// <returns>The <see cref="ADataTable"/></returns>
        private ADataTable _CreateTargetTable()
        {
            // Builds the export target schema in a fixed order: primary column, field mapping
            // columns, coordinate mapping columns, then expression mapping columns.
            // DataColumnCollection.Add throws DuplicateNameException if two of these names match,
            // compared without regard to case.
            DataTable dataTable = new DataTable(TargetTableName);
            // Add the primary mapping with system type.
            if (_primaryMapping != null)
            {
                // The primary and field columns take the CLR type that each mapping reports as its
                // return type.
                var dataColumn = new DataColumn(_primaryMapping.TargetColumn)
                {
                    DataType = _primaryMapping.MappingReturnType
                };
                dataTable.Columns.Add(dataColumn);
            }
            // Set a similar processing for each mapping.
            foreach (Mapping mapping in Mappings)
            {
                var dataColumn = new DataColumn(mapping.TargetColumn)
                {
                    DataType = mapping.MappingReturnType
                };
                dataTable.Columns.Add(dataColumn);
            }
            // Set a similar processing for each geometry mapping.
            if (GeometryMapping != null)
            {
                // Add from source coordinate mapping columns.
                foreach (KeyValuePair<string, string> coordinateMap in GeometryMapping.SrcTargetCoordinateMappings)
                {
                    // A geometry target column is typed string and every other coordinate target
                    // is typed double. The same rule is applied to the expression mappings below.
                    Type dataType = typeof(string);
                    if (coordinateMap.Value != "geometry")
                    {
                        dataType = typeof(double);
                    }
                    var dataColumn = new DataColumn(coordinateMap.Value, dataType);
                    dataTable.Columns.Add(dataColumn);
                }
                foreach (KeyValuePair<MathExpression, string> coordinateMap in GeometryMapping
                    .SrcExpressionTargetMappings)
                {
                    Type dataType = typeof(string);
                    if (coordinateMap.Value != "geometry")
                    {
                        dataType = typeof(double);
                    }
                    var dataColumn = new DataColumn(coordinateMap.Value, dataType);
                    dataTable.Columns.Add(dataColumn);
                }
            }
            return new ADataTable(dataTable);
        }

        /// <summary>
        /// The Validation
        /// </summary>
        /// <param name="dataSetSource">The dataSetSource<see cref="ADataSet"/></param>
        /// <param name="dataSourceTarget">The dataSourceTarget<see cref="ADataSet"/></param>
        public void Validation(ADataSet dataSetSource, ADataSet dataSourceTarget)
        {
            // Picks the import checks when the target is a model container and the export or
            // conversion checks otherwise. Both start by clearing the shared message list, so
            // ValidationMessage reflects only the latest run.
            if (dataSourceTarget.Data is IDataTableContainer)
            {
                _ValidationImporting(dataSetSource.Data as DataSet, dataSourceTarget.Data as IDataTableContainer);
                return;
            }
            _ValidationExportingOrConverting(dataSetSource, dataSourceTarget);
        }

        /// <summary>
        /// The _ValidationExportingOrConverting
        /// </summary>
        /// <param name="aDataSetSource">The aDataSetSource<see cref="ADataSet"/></param>
        /// <param name="aDataSetTarget">The aDataSetTarget<see cref="ADataSet"/></param>
        private void _ValidationExportingOrConverting(ADataSet aDataSetSource, ADataSet aDataSetTarget)
        {
            // Checks names, expressions, mappings and geometry settings, and returns early after a
            // blocking group. It then creates and adds the target table and validates the geometry
            // row by row. Problems are recorded as messages; they are not thrown.
            _validationMsg.Clear();
            // The target table name may be empty only when geometry output is enabled on the
            // converter. An empty source name is always an error.
            if ((!_converter.GeometryEnable && string.IsNullOrEmpty(TargetTableName)) ||
                 string.IsNullOrEmpty(SourceTableName))
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    Resources.MappingGroup_SourceOrTarget_Table_Empty));
                return;
            }
            //if filter\sort\distinct is filled,parse them.
            if (!string.IsNullOrEmpty(FilterExpression) &&
                !SQLValidation.IsFilterExpressionValid(aDataSetSource.GetDataTable(SourceTableName),
                    FilterExpression, out string msg))
            {
                // Invalid filter, sort or distinct expressions are reported but do not stop
                // validation. _PreHandlingSource later ignores them.
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.Convertor_FilterExpress_Invalid, msg)));
            }
            if (!string.IsNullOrEmpty(SortExpression) &&
                !SQLValidation.IsSortExpressionValid(aDataSetSource.GetDataTable(SourceTableName), SortExpression,
                    out msg))
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.Convertor_SortExpress_Invalid, msg)));
            }
            if (!string.IsNullOrEmpty(DistinctExpression) &&
                !SQLValidation.IsDistinctExpressionValid(aDataSetSource.GetDataTable(SourceTableName),
                    DistinctExpression, out msg))
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.Convertor_DistinctExpress_Invalid, msg)));
            }

            ADataTable targetTable = aDataSetTarget.GetDataTable(TargetTableName);
            ADataTable sourceTable = aDataSetSource.GetDataTable(SourceTableName);
            // A missing source table ends validation, since every later check reads its columns.
            if (sourceTable == null)
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.MappingGroup_Table_MappingError, SourceTableName, TargetTableName)));
                return;
            }
            // result gathers the errors that stop the method before the target table is created.
            // Errors added without clearing result, such as an empty source table or a combined
            // geometry mapping, do not stop it.
            bool result = true;
            // Source columns and job variables share one dictionary of DbTypes, which expression
            // validation checks against. A job variable with the same name as a source column
            // makes Add throw ArgumentException.
            Dictionary<string, DbType> columnNamesAndDataTypes = sourceTable.ColumnNames.ToDictionary(
                columnName => columnName,
                columnName => (DbAndSystemTypeConvertor.SystemType2DbType(sourceTable.GetColumnType(columnName))));

            if (_converter.IsJobVariableEnable)
            {
                foreach (KeyValuePair<string, JobVariable> jobvar in _converter.JobVariables)
                {
                    columnNamesAndDataTypes.Add(jobvar.Value.VarName,
                        DbAndSystemTypeConvertor.SystemType2DbType(jobvar.Value.VarType));
                }
            }

            foreach (Mapping mapping in _mappings)
            {
                // An expression mapping is checked for unknown variables, and a plain column
                // mapping must name an existing source column. A mapping with neither passes this
                // check.
                if (!string.IsNullOrEmpty(mapping.SourceExpression))
                {
                    if (!mapping.CheckExpressionVariable(sourceTable, out string varErr))
                    {
                        result = false;
                        _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                            string.Format(Resources.Mapping_SourceColumn_NotExist, varErr, sourceTable.TableName)));
                    }
                }
                else if (!string.IsNullOrEmpty(mapping.SourceColumn) && sourceTable.GetColumnIndex(mapping.SourceColumn) == -1)
                {
                    result = false;
                    _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                        string.Format(Resources.Mapping_SourceColumn_NotExist, mapping.SourceColumn,
                            sourceTable.TableName)));
                }

                // A mapping with no target column that feeds a job variable must give a value of
                // that variable's type.
                if (string.IsNullOrEmpty(mapping.TargetColumn) && mapping.JobVar != null &&
                    !FunctionHelper.ValidateExpression(mapping.SourceExpression, columnNamesAndDataTypes,
                        mapping.JobVar.VarType))
                {
                    result = false;
                    _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                        string.Format(Resources.Mapping_Expression_is_not_valid, mapping.SourceExpression,
                            this.SourceTableName)));
                }
            }
            if (GeometryMapping != null)
            {
                //validation geo start.
                bool isValidationGeoStart = true;
                //Validation for coordinate set
                foreach (var pair in GeometryMapping.SrcTargetCoordinateMappings)
                {
                    // Every source column that the geometry mapping copies, and every variable its
                    // expressions use, must exist. Otherwise validation ends at once after these
                    // loops.
                    if (!sourceTable.ColumnNames.Contains(pair.Key))
                    {
                        isValidationGeoStart = false;
                        _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                            string.Format(Resources.Mapping_SourceColumn_NotExist, pair.Key, sourceTable.TableName)));
                    }
                }
                foreach (var pair in GeometryMapping.SrcExpressionTargetMappings)
                {
                    var expression = pair.Key;
                    if (!string.IsNullOrEmpty(expression.Expression) && !GeometryMapping.CheckExpressionVariable(sourceTable, expression, out string varErr))
                    {
                        isValidationGeoStart = false;
                        _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                            string.Format(Resources.Mapping_SourceColumn_NotExist, varErr, sourceTable.TableName)));
                    }
                }
                if (!isValidationGeoStart)
                {
                    return;
                }
                // With geometry output enabled, an empty source table is reported, but the
                // remaining geometry checks still run and the per-row stage then has no rows.
                if (_converter.GeometryEnable && sourceTable.TableRowCount == 0)
                {
                    string emptyMsg = string.Format(Resources.MappingGroup_SrcTable_Empty, SourceTableName);
                    _validationMsg.Add(new ValidationMessage(MsgPriority.Error, emptyMsg));
                }
                var isRightGeoMapping = true;
                // direct map
                if (GeometryMapping.SrcTargetCoordinateMappings.ContainsValue("geometry"))
                {
                    // A whole-geometry mapping may not be combined with other coordinate mappings.
                    // This is reported without stopping the per-row stage.
                    if (GeometryMapping.SrcTargetCoordinateMappings.Count > 1)
                    {
                        string mappingErrorMsg =
                            string.Format(Resources.MappingGroup_Target_table_mapping_error, TargetTableName, string.Join(", ", GeometryMapping.SrcTargetCoordinateMappings.Values));
                        _validationMsg.Add(new ValidationMessage(MsgPriority.Error, mappingErrorMsg));
                    }
                }
                else
                {
                    // Otherwise, the first coordinate found in the order X, Y, FromX, FromY, ToX,
                    // ToY selects the required group, and all its siblings must be mapped too. For
                    // example, if only FromX and ToX are mapped, FromX is found first and FromY is
                    // missing, so the From/To message is reported.
                    var coordinateField = new List<string>();
                    bool pointMapping = false;
                    List<string> fields = new List<string> { "X", "Y", "FromX", "FromY", "ToX", "ToY" };
                    foreach (string field in fields)
                    {
                        if (GeometryMapping.SrcExpressionTargetMappings.ContainsValue(field) ||
                            GeometryMapping.SrcTargetCoordinateMappings.ContainsValue(field))
                        {
                            coordinateField = _GetMatchedTargetGeometryField(field);
                            if (field == "X" || field == "Y")
                            {
                                pointMapping = true;
                            }
                            break;
                        }
                    }
                    if (coordinateField.Count > 0)
                    {
                        foreach (string siblingField in coordinateField)
                        {
                            if (!GeometryMapping.SrcExpressionTargetMappings.ContainsValue(siblingField) &&
                                !GeometryMapping.SrcTargetCoordinateMappings.ContainsValue(siblingField))
                            {
                                isRightGeoMapping = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // No mapped coordinate at all counts as a wrong geometry mapping and gets
                        // the general invalid-field message.
                        isRightGeoMapping = false;
                    }
                    if (!isRightGeoMapping)
                    {
                        if (coordinateField.Count > 0)
                        {
                            // pointMapping chooses between the X/Y message and the
                            // FromX/FromY/ToX/ToY message.
                            if (pointMapping)
                            {
                                string coordinateErrorMsg = string.Format(
                                    Resources.MappingGroup_All_fields_GeoX_GeoY_should_be_specified_mapping,
                                    TargetTableName);
                                _validationMsg.Add(new ValidationMessage(MsgPriority.Error, coordinateErrorMsg));
                            }
                            else
                            {
                                string coordinateErrorMsg = string.Format(
                                    Resources
                                        .MappingGroup_All_fields_StartX_StartY_EndX_EndY_should_be_specified_mapping,
                                    TargetTableName);
                                _validationMsg.Add(new ValidationMessage(MsgPriority.Error, coordinateErrorMsg));
                            }
                        }
                        else
                        {
                            string coordinateErrorMsg =
                                string.Format(Resources.GeoMapping_Mapping_Field_Not_Valid, TargetTableName);
                            _validationMsg.Add(new ValidationMessage(MsgPriority.Error, coordinateErrorMsg));
                        }
                        result = false;
                    }
                }
            }
            else if (_converter.GeometryEnable)
            {
                // Geometry output enabled without a geometry mapping stops validation before the
                // target table is created.
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error, string.Format(Resources.MappingGroup_Geometry_Not_Set,this.SourceTableName)));
                result = false;
            }
            //validation geo end.
            if (!result)
            {
                return;
            }
            //Validation for export and convert, initial the mappings and geo mapping here, once the
            //source columns they name are known to exist, and add the target table they give.
            _primaryMapping?.Initialize(sourceTable, null);
            // The null target means the field mappings see no target schema. Only the geometry
            // mapping receives the new table, so its Initialize call has to come after
            // _CreateTargetTable.
            foreach (Mapping mapping in _mappings)
            {
                mapping.Initialize(sourceTable, null);
            }
            // Validation itself adds the created table to the target data set, so a later Map on
            // the same set finds it and does not build another.
            targetTable = _CreateTargetTable();
            aDataSetTarget.AddTable(targetTable);
            if (GeometryMapping != null)
            {
                GeometryMapping.Initialize(sourceTable, targetTable);
            }
            int logcount = 1;
            // Rows come from the filtered, sorted and distinct copy, so validation sees the same
            // rows Map would write.
            ADataTable dtTable = _PreHandlingSource(sourceTable);
            int totalRowCount = dtTable.Rows.Count;
            double validationTotalDuration = 0;
            Stopwatch w = Stopwatch.StartNew();
            using (_converter.Tracer.StartTrace("General"))
            {
                _converter.Tracer.LogWriter.Write($"Validation {totalRowCount} * {Mappings.Count} rows...");
                for (int i = 0; i < totalRowCount; i++)
                {
                    ADataRow dataRowSource = dtTable.Rows[i];
                    // logcount starts at 1 and is compared before it is incremented, so CountLimit
                    // rows are checked at most: with CountLimit 2, rows 0 and 1 run and the third
                    // returns. A null CountLimit never stops the loop.
                    if (logcount++ > CountLimit)
                    {
                        return;
                    }
                    w.Restart();
                    // For export or conversion, only the geometry mapping is validated per row.
                    // The field mappings get no row-level checks here.
                    GeometryMapping?.Validation(dataRowSource, null);
                    validationTotalDuration += w.ElapsedMilliseconds;
                    //record the row that has been handled.
                    OnRowDataHandled(SourceTableName, i, totalRowCount);
                }
                _converter.Tracer.LogWriter.Write(
                    $"Validation {totalRowCount} * {Mappings.Count} rows statistic ValidationMappingTime = {validationTotalDuration/1000}");
            }
        }

        /// <summary>
        /// Validate Importing
        /// </summary>
        /// <param name="dataSetSource">The dataSetSource<see cref="DataSet"/></param>
        /// <param name="dataSourceTarget">The dataSourceTarget<see cref="IDataTableContainer"/></param>
        private void _ValidationImporting(DataSet dataSetSource, IDataTableContainer dataSourceTarget)
        {
            // Runs the import checks in stages: names and expressions, the primary mapping, the
            // existence of the tables, each mapping against both tables, the geometry mapping, the
            // coordinate groups, and finally every source row with its resolved MUID. Each
            // blocking stage returns early, so later stages can assume the earlier ones passed.
            _validationMsg.Clear();
            if (string.IsNullOrEmpty(TargetTableName) || string.IsNullOrEmpty(SourceTableName))
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    Resources.MappingGroup_SourceOrTarget_Table_Empty));
                return;
            }
            //if filter\sort\distinct is filled,parse them.
            if (!string.IsNullOrEmpty(FilterExpression) &&
                !SQLValidation.IsFilterExpressionValid(dataSetSource.Tables[SourceTableName], FilterExpression, out string msg))
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.Convertor_FilterExpress_Invalid, msg)));
            }
            if (!string.IsNullOrEmpty(SortExpression) &&
                !SQLValidation.IsSortExpressionValid(dataSetSource.Tables[SourceTableName], SortExpression, out msg))
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.Convertor_SortExpress_Invalid, msg)));
            }
            if (!string.IsNullOrEmpty(DistinctExpression) &&
                !SQLValidation.IsDistinctExpressionValid(dataSetSource.Tables[SourceTableName], DistinctExpression, out msg))
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.Convertor_DistinctExpress_Invalid, msg)));
            }
            //Target Table should exist
            IMUTable targetTable = dataSourceTarget.GetCSTable(TargetTableName);
            // A missing DataSet table gives null. Null tables are reported only after the primary
            // mapping checks.
            DataTable sourceTable = dataSetSource.Tables[SourceTableName];
            //check primary mapping
            if (_primaryMapping == null && TransferMode != TransferMode.Append)
            {
                // The same rule as in Map: without a primary mapping, only Append mode is valid.
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.MappingGroup_mapping_PrimaryKey_Miss, this.TargetTableName)));
                return;
            }
            //muid is the db primary key
            if (_primaryMapping != null && (_primaryMapping.TargetColumn.ToLower() != "MUID".ToLower()))
            {
                // The primary mapping must write the MUID column, compared by lower-casing both
                // names.
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    String.Format(Resources.MappingGroup_mapping_group_err, this.SourceTableName, this.TargetTableName,
                        Properties.Resources.MappingGroup_the_target_primary_key_column)));
                return;
            }
            if (sourceTable == null || targetTable == null)
            {
                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                    string.Format(Resources.MappingGroup_Table_MappingError, SourceTableName, TargetTableName)));
                return;
            }
            bool result = true;
            // Expression checks see the source columns, with DbTypes converted from their CLR
            // types, plus the job variables when they are enabled.
            Dictionary<string, DbType> columnNamesAndDataTypes = new Dictionary<string, DbType>();
            foreach (DataColumn dataColumn in sourceTable.Columns)
            {
                columnNamesAndDataTypes.Add(dataColumn.ColumnName,
                    DbAndSystemTypeConvertor.SystemType2DbType(dataColumn.DataType));
            }

            if (_converter.IsJobVariableEnable)
            {
                foreach (KeyValuePair<string, JobVariable> jobvar in _converter.JobVariables)
                {
                    columnNamesAndDataTypes.Add(jobvar.Value.VarName,
                        DbAndSystemTypeConvertor.SystemType2DbType(jobvar.Value.VarType));
                }
            }

            // A copy of the field mappings with the primary mapping appended last. The primary
            // mapping gets the same column and expression checks without changing _mappings.
            List<Mapping> mappings = new List<Mapping>(_mappings);
            if (_primaryMapping != null)
            {
                mappings.Add(_primaryMapping);
            }
            foreach (Mapping mapping in mappings)
            {
                if (!string.IsNullOrEmpty(mapping.TargetColumn))
                {
                    // A target column passes if the target table has it or, with job variables
                    // enabled, if a job variable has that name.
                    if (targetTable.Columns.GetIndex(mapping.TargetColumn) == -1 &&
                        (!_converter.IsJobVariableEnable || !_converter.JobVariables.ContainsKey(mapping.TargetColumn)))
                    {
                        result = false;
                        _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                            string.Format(Resources.Mapping_TargetColumn_NotExist, mapping.TargetColumn,
                                targetTable.TableName)));
                    }
                    else
                    {
                        DbType dbType = targetTable.Columns[mapping.TargetColumn].DbType;
                        // An expression is validated against the CLR type of the target column.
                        // Without an expression, a named source column must exist in the source
                        // table.
                        if (!string.IsNullOrEmpty(mapping.SourceExpression))
                        {
                            Type outDataType = DbAndSystemTypeConvertor.DbType2SystemType(dbType);
                            if (!FunctionHelper.ValidateExpression(mapping.SourceExpression, columnNamesAndDataTypes,
                                    outDataType))
                            {
                                result = false;
                                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                                    string.Format(Resources.Mapping_Expression_is_not_valid, mapping.SourceExpression,
                                        this.SourceTableName)));
                            }
                        }
                        else if (!string.IsNullOrEmpty(mapping.SourceColumn) &&
                                 !sourceTable.Columns.Contains(mapping.SourceColumn))
                        {
                            result = false;
                            _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                                string.Format(Resources.Mapping_SourceColumn_NotExist, mapping.SourceColumn,
                                    sourceTable.TableName)));
                        }
                    }
                }
                else
                {
                    // Mappings without a target column are checked only when they feed a job
                    // variable.
                    if (mapping.JobVar != null && !FunctionHelper.ValidateExpression(mapping.SourceExpression,
                        columnNamesAndDataTypes, mapping.JobVar.VarType))
                    {
                        result = false;
                        _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                            string.Format(Resources.Mapping_Expression_is_not_valid, mapping.SourceExpression,
                                this.SourceTableName)));
                    }
                }
            }
            if (GeometryMapping != null)
            {
                //Validation for geometry
                List<string> fields = new List<string>();
                // Besides real target columns, a geometry mapping may target the coordinate names
                // that fit the table's kind, plus geometry. A table that is not a geometry table
                // allows none of them.
                if (targetTable is IMUGeomTable)
                {
                    if (FunctionHelper.IsPointGeoTable(targetTable.TableName))
                    {
                        fields.Add("X");
                        fields.Add("Y");
                    }
                    else if (FunctionHelper.IsLinkGeoTable(targetTable.TableName))
                    {
                        fields.Add("FromX");
                        fields.Add("FromY");
                        fields.Add("ToX");
                        fields.Add("ToY");
                    }
                    fields.Add("geometry"); // Add the geometry field for IMUGeomTable
                }
                if (GeometryMapping.SrcTargetCoordinateMappings != null && GeometryMapping.SrcTargetCoordinateMappings.Count > 0)
                {
                    // A whole-geometry mapping must be the only geometry mapping, counting
                    // expression mappings as well. This case clears result.
                    if (GeometryMapping.SrcTargetCoordinateMappings.ContainsValue("geometry"))
                    {
                        if (GeometryMapping.SrcTargetCoordinateMappings.Count > 1 ||
                            GeometryMapping.SrcExpressionTargetMappings.Count > 0)
                        {
                            result = false;
                            string mappingErrorMsg = String.Format(
                                Resources.MappingGroup_Target_table_mapping_error, this.TargetTableName, string.Join(", ", GeometryMapping.SrcTargetCoordinateMappings.Values));
                            _validationMsg.Add(new ValidationMessage(MsgPriority.Error,mappingErrorMsg));
                        }
                    }
                    foreach (KeyValuePair<string, string> pair in GeometryMapping.SrcTargetCoordinateMappings)
                    {
                        // Each coordinate mapping needs a known target and an existing source
                        // column. Both problems can be reported for the same pair.
                        if (targetTable.Columns.GetIndex(pair.Value) == -1 && !fields.Contains(pair.Value))
                        {
                            result = false;
                            _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                                string.Format(Resources.Mapping_TargetColumn_NotExist, pair.Value, targetTable.TableName)));
                        }
                        if (!sourceTable.Columns.Contains(pair.Key))
                        {
                            result = false;
                            _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                                string.Format(Resources.Mapping_SourceColumn_NotExist, pair.Key, sourceTable.TableName)));
                        }
                    }
                }
                if (GeometryMapping.SrcExpressionTargetMappings != null && GeometryMapping.SrcExpressionTargetMappings.Count > 0)
                {
                    foreach (KeyValuePair<MathExpression, string> pair in GeometryMapping
                        .SrcExpressionTargetMappings)
                    {
                        if (targetTable.Columns.GetIndex(pair.Value) == -1 && !fields.Contains(pair.Value))
                        {
                            result = false;
                            _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                                string.Format(Resources.Mapping_TargetColumn_NotExist, pair.Value, targetTable.TableName)));
                        }
                        // Expression targets are checked against the type that _GetFieldDataType
                        // gives, for example Double for FromX.
                        var dataType = this._GetFieldDataType(targetTable, pair.Value);
                        string expression = pair.Key.Expression;
                        if (!string.IsNullOrEmpty(expression))
                        {
                            Type outDataType = DbAndSystemTypeConvertor.DbType2SystemType(dataType);
                            if (!FunctionHelper.ValidateExpression(expression, columnNamesAndDataTypes,
                                outDataType))
                            {
                                result = false;
                                _validationMsg.Add(new ValidationMessage(MsgPriority.Error,
                                    string.Format(Resources.Mapping_Expression_is_not_valid, expression,
                                        this.SourceTableName)));
                            }
                        }
                    }
                }
            }
            if (!result)
            {
                return;
            }
            //Validation for geometry set by field mappings
            if (_mappings.Find(x => x.TargetColumn == "geometry") != null)
            {
                // A field mapping that writes the geometry column directly may not be combined
                // with field mappings to the same table's coordinate columns. This is reported,
                // but the row checks still run.
                bool hasCoordinateMapping = false;
                if (FunctionHelper.IsPointGeoTable(targetTable.TableName))
                {
                    if (_mappings.Find(x => x.TargetColumn == "X") != null ||
                        _mappings.Find(x => x.TargetColumn == "Y") != null)
                    {
                        hasCoordinateMapping = true;
                    }
                }
                else if (FunctionHelper.IsLinkGeoTable(targetTable.TableName))
                {
                    if (_mappings.Find(x => x.TargetColumn == "FromX") != null ||
                        _mappings.Find(x => x.TargetColumn == "FromY") != null ||
                        _mappings.Find(x => x.TargetColumn == "ToY") != null ||
                        _mappings.Find(x => x.TargetColumn == "ToX") != null)
                    {
                        hasCoordinateMapping = true;
                    }
                }
                if (hasCoordinateMapping)
                {
                    string mappingErrorMsg = string.Format(
                        Resources.MappingGroup_Target_table_mapping_error, this.TargetTableName, "geometry");
                    _validationMsg.Add(new ValidationMessage(MsgPriority.Error, mappingErrorMsg));
                }
            }
            else if (FunctionHelper.IsPointGeoTable(targetTable.TableName) ||
                     FunctionHelper.IsLinkGeoTable(targetTable.TableName))
            {
                // For point and link tables without a direct geometry field mapping, the first
                // coordinate that a field mapping targets, in X, Y or FromX, FromY, ToX, ToY
                // order, requires all its siblings. A table with no coordinate field mapping
                // passes.
                List<string> coordinateFields = new List<string>();
                bool isRightGeoMapping = true;
                if (FunctionHelper.IsPointGeoTable(targetTable.TableName))
                {
                    coordinateFields = new List<string> { "X", "Y" };
                }
                else if (FunctionHelper.IsLinkGeoTable(targetTable.TableName))
                {
                    coordinateFields = new List<string> { "FromX", "FromY", "ToX", "ToY" };
                }
                foreach (string field in coordinateFields)
                {
                    if (_mappings.Find(x => x.TargetColumn == field) != null)
                    {
                        List<string> matchedFields = _GetMatchedTargetGeometryField(field);
                        foreach (string matchedField in matchedFields)
                        {
                            if (_mappings.Find(x => x.TargetColumn == matchedField) == null)
                            {
                                isRightGeoMapping = false;
                                break;
                            }
                        }
                        break;
                    }
                }
                if (!isRightGeoMapping)
                {
                    // Only the table named msm_Node gets the X/Y message. Every other table gets
                    // the From/To message.
                    if (targetTable.TableName == "msm_Node")
                    {
                        string coordinateErrorMsg = string.Format(
                            Resources.MappingGroup_All_fields_GeoX_GeoY_should_be_specified_mapping,
                            TargetTableName);
                        _validationMsg.Add(new ValidationMessage(MsgPriority.Error, coordinateErrorMsg));
                    }
                    else
                    {
                        string coordinateErrorMsg = string.Format(
                            Resources.MappingGroup_All_fields_StartX_StartY_EndX_EndY_should_be_specified_mapping,
                            TargetTableName);
                        _validationMsg.Add(new ValidationMessage(MsgPriority.Error, coordinateErrorMsg));
                    }
                }
            }
            //Validation data
            ADataTable sourceTableADataTable = new ADataTable(sourceTable);
            // Both tables are wrapped so that the mappings and _PreHandlingSource get the same
            // ADataTable type that Map uses. The source is a DataTable, so _PreHandlingSource uses
            // it as it is.
            ADataTable targetTableADataTable = new ADataTable(targetTable);
            if (_primaryMapping != null)
            {
                _primaryMapping.Initialize(sourceTableADataTable, targetTableADataTable);
            }
            if (GeometryMapping != null)
            {
                GeometryMapping.Initialize(sourceTableADataTable, targetTableADataTable);
            }
            foreach (Mapping mapping in _mappings)
            {
                mapping.Initialize(sourceTableADataTable, targetTableADataTable);
            }
            int logcount = 1;
            // The row checks run on the filtered, sorted and distinct copy, just as the import
            // does.
            ADataTable dtTable = _PreHandlingSource(sourceTableADataTable);
            int totalRowCount = dtTable.Rows.Count;
            double validationTotalDuration = 0;
            Stopwatch w = Stopwatch.StartNew();
            using (_converter.Tracer.StartTrace("General"))
            {
                _converter.Tracer.LogWriter.Write($"Validation {totalRowCount} * {Mappings.Count} rows...");
                // muid is declared outside the loop. Without a primary mapping it stays null for
                // every row; with one, it is set again for each row that passes the key checks.
                string muid = null;
                for (int i = 0; i < totalRowCount; i++)
                {
                    ADataRow dataRowSource = dtTable.Rows[i];
                    // The same counting as in export validation: at most CountLimit rows are
                    // checked, and a null limit checks them all.
                    if (logcount++ > CountLimit)
                    {
                        return;
                    }
                    if (_primaryMapping != null)
                    {
                        object data = _primaryMapping.GetSourceValue(dataRowSource);
                        // An empty key (null, DBNull or empty text) is an error for that row. The
                        // row is counted as handled and its mappings are skipped.
                        if (data == DBNull.Value || data == null || string.IsNullOrEmpty(data.ToString()))
                        {
                            string primaryKeyMsg = string.Format(Resources.MappingGroup_primary_key_mapping,
                                this._primaryMapping.SourceColumn, this._primaryMapping.TargetColumn, sourceTable);
                            ValidationMessage vMsg = new ValidationMessage(MsgPriority.Error, primaryKeyMsg);
                            _validationMsg.Add(vMsg);
                            OnRowDataHandled(SourceTableName, i, totalRowCount);
                            continue;
                        }
                        //fix about muid has same vaule,but in whatif it may has two muid
                        var newMUIDS = targetTable.GetMUIDs(_primaryMapping.TargetColumn,
                            System.Convert.ToString(data, CultureInfo.InvariantCulture));
                        // The key is looked up in the primary target column as invariant-culture
                        // text, so a numeric key 1.5 is searched as "1.5" in any locale. More than
                        // one match is an error, since the row cannot be tied to a single MUID.
                        if (newMUIDS.Count > 1)
                        {
                            var vMsg = new ValidationMessage(MsgPriority.Error,
                                string.Format(Resources.MappingGroup_more_than_one_target, TargetTableName,
                                    _primaryMapping.TargetColumn, data));
                            _validationMsg.Add(vMsg);
                            OnRowDataHandled(SourceTableName, i, totalRowCount);
                            continue;
                        }

                        // With one match, that MUID is used for the row checks. With none, the key
                        // text itself is used.
                        muid = newMUIDS.Count == 1 ? newMUIDS[0] : System.Convert.ToString(data, CultureInfo.InvariantCulture);
                    }
                    w.Restart();
                    //check source 
                    GeometryMapping?.Validation(dataRowSource, targetTable, muid);
                    // The geometry mapping and every field mapping validate the row against the
                    // target table under the resolved MUID, and their time is added up together
                    // for the log.
                    foreach (Mapping mapping in _mappings)
                    {
                        mapping.Validation(dataRowSource, targetTable, muid);
                    }
                    validationTotalDuration += w.ElapsedMilliseconds;
                    OnRowDataHandled(SourceTableName, i, totalRowCount);
                }
                _converter.Tracer.LogWriter.Write(
                    $"Validation {totalRowCount} * {Mappings.Count} rows statistic ValidationMappingTime = {validationTotalDuration/1000}");
            }
        }

        /// <summary>
        /// The _JoinLink
        /// </summary>
        /// <param name="fromToNodeTable">The fromToNodeTable<see cref="IMUFromToNodesTable"/></param>
        /// <param name="distance">The distance<see cref="double"/></param>
        /// <param name="invalidMuids">The invalidMuids<see cref="List{string}"/></param>
        private void _JoinLink(IMUFromToNodesTable fromToNodeTable, double distance, List<string> invalidMuids)
        {
            // For the given link MUIDs, creates a node at each link end that has no from or to
            // node, and attaches that node to other links in the set whose first or last
            // coordinate lies within distance. muidNodeRecord is shared across iterations, so an
            // end that an earlier link's new node already covered gets no node of its own. With no
            // node table, no nodes are created.
            IMSMNodeTable nodeTable = fromToNodeTable.DataTables.GetCSTable("msm_Node") as IMSMNodeTable;
            fromToNodeTable.DataTables.DataSource.GetWKBColumnName();
            List<string> fieldNames = new List<string> { "_FromNodeID", "_ToNodeID" };
            // Both queries are limited to the given MUIDs by the same where clause, so the field
            // values and geometries describe the same links.
            string where = BaseDataSource.BuildWhereInContent("MUID", invalidMuids, false);
            Dictionary<string, List<object>> objectsForMUIDs = fromToNodeTable.GetMuidAndFieldsWhereOrder(fieldNames, where);
            Dictionary<string, byte[]> geometries = ((BaseDataSource)fromToNodeTable.DataTables.DataSource).GetMuidGeometriesWhereAndOrdered(
                       fromToNodeTable.TableName, where, null, true);
            Dictionary<string, IGeometry> muidsWithGeometry = new Dictionary<string, IGeometry>();
            foreach (KeyValuePair<string, byte[]> geometry in geometries)
            {
                muidsWithGeometry.Add(geometry.Key, GeoAPIHelper.GetIGeometryFromWKB(geometry.Value));
            }
            //save result of all link which from or to node is null
            Dictionary<string, bool[]> muidNodeRecord = new Dictionary<string, bool[]>();
            foreach (KeyValuePair<string, List<object>> objectsForMUID in objectsForMUIDs)
            {
                // A node id that is a string counts as present; any other value, such as null or
                // DBNull, marks that end as missing. Index 0 is the from end and index 1 the to
                // end.
                bool[] resultNode = new bool[2];
                if (objectsForMUID.Value[0] is string)
                {
                    resultNode[0] = true;
                }
                if (objectsForMUID.Value[1] is string)
                {
                    resultNode[1] = true;
                }
                muidNodeRecord.Add(objectsForMUID.Key, resultNode);
            }
            foreach (KeyValuePair<string, List<object>> objectsForMUID in objectsForMUIDs)
            {
                byte[] geometry = geometries[objectsForMUID.Key];
                if (geometry != null)
                {
                    List<Point2D> points = GeoAPIHelper.GetGeometryFromWKB(geometry);
                    // Only links whose geometry decodes to exactly two points are joined. Other
                    // links stay in the candidate pool and keep their node ids.
                    if (points.Count == 2)
                    {
                        // resultStop is the same array stored in muidNodeRecord, so ends that an
                        // earlier link's new node already covered show as present here and are
                        // skipped.
                        var resultStop = muidNodeRecord[objectsForMUID.Key];
                        Dictionary<string, object> val = new Dictionary<string, object>();
                        // The current link leaves the candidate pool before the search, so it
                        // cannot be attached to its own new node, and links that were already
                        // processed are not changed again.
                        muidsWithGeometry.Remove(objectsForMUID.Key);
                        if (!resultStop[0])
                        {
                            Point2D startNodeCoordinate = points[0];
                            if (nodeTable != null)
                            {
                                var startNodeMuid = nodeTable.CreateUniqueMuid();
                                nodeTable.Insert(nodeTable.CreateRowData(
                                    new List<Point2D>() { startNodeCoordinate }, startNodeMuid), null, true);
                                val.Add("_FromNodeID", startNodeMuid);
                                // Each link within distance gets the new node on the end that
                                // matched: the from end when its first coordinate matched,
                                // otherwise the to end. That end is marked present, so the link
                                // will not get its own node later.
                                var connectableLinks = _FindLinkMuidWithIn(muidsWithGeometry, startNodeCoordinate, distance);
                                foreach (var linkInfo in connectableLinks)
                                {
                                    if (linkInfo.Value)
                                    {
                                        fromToNodeTable.SetValue(linkInfo.Key, "_FromNodeID", startNodeMuid);
                                        muidNodeRecord[linkInfo.Key][0] = true;
                                    }
                                    else
                                    {
                                        fromToNodeTable.SetValue(linkInfo.Key, "_ToNodeID", startNodeMuid);
                                        muidNodeRecord[linkInfo.Key][1] = true;
                                    }
                                }
                            }
                        }
                        if (!resultStop[1])
                        {
                            // The end point is handled the same way as the start point, with the
                            // node placed at the line's second point.
                            Point2D endNodeCoordinate = points[1];
                            if (nodeTable != null)
                            {
                                var endNodeMuid = nodeTable.CreateUniqueMuid();
                                nodeTable.Insert(nodeTable.CreateRowData(
                                    new List<Point2D>() { endNodeCoordinate }, endNodeMuid), null, true);
                                val.Add("_ToNodeID", endNodeMuid);
                                var connectableLinks = _FindLinkMuidWithIn(muidsWithGeometry, endNodeCoordinate, distance);
                                foreach (var linkInfo in connectableLinks)
                                {
                                    if (linkInfo.Value)
                                    {
                                        fromToNodeTable.SetValue(linkInfo.Key, "_FromNodeID", endNodeMuid);
                                        muidNodeRecord[linkInfo.Key][0] = true;
                                    }
                                    else
                                    {
                                        fromToNodeTable.SetValue(linkInfo.Key, "_ToNodeID", endNodeMuid);
                                        muidNodeRecord[linkInfo.Key][1] = true;
                                    }
                                }
                            }
                        }
                        // The current link's own new node ids are written in one SetValues call on
                        // the data source, and only when at least one end got a node.
                        if (val.Count > 0)
                        {
                            ((BaseDataSource) fromToNodeTable.DataTables.DataSource).SetValues(TargetTableName, objectsForMUID.Key, val);
                        }
                        muidNodeRecord.Remove(objectsForMUID.Key);
                    }
                }
            }
        }

        /// <summary>
        /// The _IsConnectableLink
        /// </summary>
        /// <param name="nodeCoordinate">The nodeCoordinate<see cref="Point2D"/></param>
        /// <param name="linkGeo">The linkGeo<see cref="IGeometry"/></param>
        /// <param name="tolerance">The tolerance<see cref="double"/></param>
        /// <param name="isFromNodeMatched">The isFromNodeMatched<see cref="bool"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private bool _IsConnectableLink(Point2D nodeCoordinate, IGeometry linkGeo, double tolerance,
            out bool isFromNodeMatched)
        {
            // A link connects when its first or last coordinate is strictly closer than tolerance
            // to the node. The first coordinate is tested first, so a link with both ends close
            // reports a from-end match. For example, with tolerance 0.5 and the node at (0,0), a
            // link starting at (0.3,0) matches at its from end, while one ending at (0,0.5) does
            // not match.
            isFromNodeMatched = false;
            ICoordinate nodeCoord = new Coordinate(nodeCoordinate.X, nodeCoordinate.Y);
            if (linkGeo.Coordinates[0].Distance(nodeCoord) < tolerance)
            {
                isFromNodeMatched = true;
                return true;
            }
            if (linkGeo.Coordinates[linkGeo.Coordinates.Length - 1].Distance(nodeCoord) < tolerance)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The _FindLinkMuidWithIn
        /// </summary>
        /// <param name="muidsWithGeometry">The muidsWithGeometry<see cref="Dictionary{string, IGeometry}"/></param>
        /// <param name="point">The point<see cref="Point2D"/></param>
        /// <param name="withIn">The withIn<see cref="double"/></param>
        /// <returns>The <see cref="Dictionary{string, bool}"/></returns>
        private Dictionary<string, bool> _FindLinkMuidWithIn(Dictionary<string, IGeometry> muidsWithGeometry,
            Point2D point, double withIn)
        {
            // Tests every candidate link against the point. It returns the matching MUIDs with
            // true for a from-end match and false for a to-end match; an empty result means no
            // link lies within the distance.
            Dictionary<string, bool> connectableLinks = new Dictionary<string, bool>();
            foreach (KeyValuePair<string, IGeometry> muidWithGeometry in muidsWithGeometry)
            {
                if (_IsConnectableLink(point, muidWithGeometry.Value, withIn, out bool isFromNodeMatched))
                {
                    connectableLinks.Add(muidWithGeometry.Key, isFromNodeMatched);
                }
            }
            return connectableLinks;
        }

        /// <summary>
        /// 导入后请求，　进行关系的更新以及geo图形的更新
        /// </summary>
        /// <param name="dataSetSource">导入数据源</param>
        /// <param name="dataSourceTarget">目的数据源</param>
        /// <param name="snapDistance">捕捉距离</param>
        /// <param name="geoFromConnection">是否使用Geo　图形</param>
        public void PostProcess(ADataSet dataSetSource, IDataTableContainer dataSourceTarget, double snapDistance, bool geoFromConnection)
        {
            // Only link targets are processed. With a geometry mapping, the connectivity action
            // follows the field mappings: mapping neither node id gives UsingGlobal, mapping
            // _FromNodeID gives UsingNodeId even when _ToNodeID is also mapped, and mapping only
            // _ToNodeID gives UsingNodeId1. Without a geometry mapping the action stays DoNothing.
            ConnectivityUpdateAction updateAction = ConnectivityUpdateAction.DoNothing;
            if (FunctionHelper.IsLinkGeoTable(TargetTableName))
            {
                if (GeometryMapping != null)
                {
                    //ToMap and FromMap cannot be mapped at the same time,or just set one.
                    //联机和关联必须设置一个..
                    //update what_Node with global or node
                    bool needFromNodeConnectivity = _mappings.Exists(x => x.TargetColumn == "_FromNodeID");
                    bool needToNodeConnectivity = _mappings.Exists(x => x.TargetColumn == "_ToNodeID");
                    if (!needFromNodeConnectivity && !needToNodeConnectivity)
                    {
                        updateAction = ConnectivityUpdateAction.UsingGlobal;
                    }
                    else
                    {
                        updateAction = needFromNodeConnectivity
                            ? ConnectivityUpdateAction.UsingNodeId
                            : ConnectivityUpdateAction.UsingNodeId1;
                    }
                }
                // Each link MUID whose geometry was mapped during import either gets its geometry
                // from its connections or gets connectivity created. In the second mode, links for
                // which CreateConnectivity returns true are collected and passed to _JoinLink for
                // node creation.
                if (_linkGeoUpdatedMuids.Count > 0)
                {
                    //update main and what-if
                    IMUFromToNodesTable fromToNodeTable =
                        dataSourceTarget.GetCSTable(TargetTableName) as IMUFromToNodesTable;
                    // The list is filled by _ImportData for link targets that have a geometry
                    // mapping, and it is read here by index up to its current count.
                    int count = _linkGeoUpdatedMuids.Count;
                    List<string> invalidMuids = new List<string>();
                    for (int i = 0; i < count; i++)
                    {
                        string muid = _linkGeoUpdatedMuids[i];
                        if (geoFromConnection)
                        {
                            //option1: update geo from connection
                            fromToNodeTable?.UpdateGeoFromConnection(muid);
                        }
                        else
                        {
                            //Option2:update connection
                            if (fromToNodeTable != null && fromToNodeTable.CreateConnectivity(muid, snapDistance, updateAction))
                            {
                                // In geometry-from-connection mode nothing is added to this list,
                                // so _JoinLink runs with an empty MUID list.
                                invalidMuids.Add(muid);
                            }
                        }
                    }
                    //节点如果没有找到的自动创建节点并关联节点 暂时为全局数据创建一个节点
                    _JoinLink(fromToNodeTable, snapDistance, invalidMuids);
                }
            }
        }
    }
}
