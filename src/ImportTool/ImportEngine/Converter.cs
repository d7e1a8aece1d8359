/*
 * Maps source tables into a target dataset through an ordered list of mapping groups, each pairing
 * one source table with one target table. The two CreateConvert factories build these groups from
 * table field definitions or from a job configuration, sorting each assignment into a MUID primary
 * mapping, a plain field mapping or geometry coordinate mappings gathered into a GeoMapping.
 * Convert runs each group's Map in list order. When the target is a data table container, it wraps
 * the work in one SQL transaction, writes renamed node MUIDs into link tables, can run topology
 * post-processing, and then commits or rolls back. Validation gathers messages from groups and
 * mappings, and each group's row events are re-raised as TableDataImporting with the group's list
 * index.
 */
using System;
using System.Collections.Generic;
using LANNOLOR.Amelia.DataModule.Interface.EventArgs;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.Tools.ImportUI.Data;
using LANNOLOR.MapSuite.TaskRuns;
using LANNOLOR.Math.Expression;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    /// <summary>
    /// A <see cref="Converter"/> can convert one or more <see cref="MappingGroup"/>s.
    /// </summary>
    public class Converter
    {
        #region private fields

        /// <summary>
        /// List order matters: each group's index is reported as the table index in progress
        /// events, and in Convert an earlier group with the same target table forces later ones
        /// into Update mode.
        /// </summary>
        private List<MappingGroup> _mappingGroups = new List<MappingGroup>();
        /// <summary>
        /// Filled by the job-configuration factory and keyed by property name; Dictionary.Add
        /// throws on a repeated name, so a job that declares the same variable twice fails during
        /// construction.
        /// </summary>
        private readonly Dictionary<string, JobVariable> _jobVars = new Dictionary<string, JobVariable>();
        private readonly Dictionary<string, JobTopology> _jobTopologies = new Dictionary<string, JobTopology>();
        /// <summary>
        /// Defaults to true; the job configuration can switch it through a Variable node.
        /// </summary>
        private bool _isJobVariableEnable = true;

        /// <summary>
        /// To enable variables or not.
        /// </summary>
        public bool IsJobVariableEnable
        {
            get { return _isJobVariableEnable; }
            set { _isJobVariableEnable = value; }
        }

        /// <summary>
        /// Defaults to false; when true, Convert runs each group's PostProcess with the snap
        /// tolerance and geo-from-connection settings read from JobTopologies.
        /// </summary>
        private bool _isTopologyEnable;

        /// <summary>
        /// To enable Topology check or not.
        /// </summary>
        public bool IsTopologyEnable
        {
            get { return _isTopologyEnable; }
            set { _isTopologyEnable = value; }
        }
        #endregion

        #region IMSMNode Cache
        /// <summary>
        /// For each table, maps an old MUID to its new MUID. Convert reads only the node table's
        /// entries, and only after all groups have been mapped.
        /// </summary>
        private readonly Dictionary<IMUTable, Dictionary<string, string>> _tableMuidRenamedCache = new Dictionary<IMUTable, Dictionary<string, string>>();

        #endregion

        #region public members

        /// <summary>
        /// Triggered when a set of N Row imported
        /// </summary>
        public event EventHandler<MappingGroupRowDataImportedEventArgs> TableDataImporting;

        /// <summary>
        /// Real transfer, fully real-preview, sampling-preview,  off-preview
        /// </summary>
        public enum PreviewModeEnum
        {
            /// <summary>
            /// Off
            /// </summary>
            NoPreview,

            /// <summary>
            /// Sampling first Row per table's each field
            /// </summary>
            PartialPreview,

            /// <summary>
            /// Finish Import.
            /// </summary>
            FullPreview
        }

        /// <summary>
        /// The PreviewModeEnum
        /// </summary>
        public PreviewModeEnum PreviewMode { get; set; }

        /// <summary>
        /// Gets or sets the mapping groups.
        /// </summary>
        /// <value>
        /// The mapping groups.
        /// </value>
        public List<MappingGroup> MappingGroups { get { return _mappingGroups; } set { _mappingGroups = value; } }

        /// <summary>
        /// Job variables
        /// </summary>
        public Dictionary<string, JobVariable> JobVariables
        {
            get { return _jobVars; }
        }

        /// <summary>
        /// Job topologies
        /// </summary>
        public Dictionary<string, JobTopology> JobTopologies
        {
            get { return _jobTopologies; }
        }

        /// <summary>
        /// Limit count
        /// </summary>
        public int? CountLimit { get; set; }

        /// <summary>
        /// Message trace recorder of ETL engine
        /// </summary>
        public TraceManager Tracer { get; set; }


        /// <summary>
        /// Transfer mode of ETL engine
        /// </summary>
        public TransferMode TransferMode { get; set; }

        /// <summary>
        /// Geometry is enabled to be parsed
        /// </summary>
        public bool GeometryEnable { get; set; }

        #endregion

        /// <summary>
        /// Called when [table row imported].
        /// </summary>
        /// <param name="srcTableName">Name of the source table.</param>
        /// <param name="currentTableIndex">Index of the current table.</param>
        /// <param name="currentRow">The current row.</param>
        protected void OnTableRowDataImported(string srcTableName, int currentTableIndex, int currentRow)
        {
            var args = new MappingGroupRowDataImportedEventArgs(srcTableName, currentTableIndex, currentRow);
            if (TableDataImporting != null)
                TableDataImporting(this, args);
        }

        /// <summary>
        /// Subscribes to the row data handled event of the mapping group.
        /// </summary>
        /// <param name="groupMapping">The group mapping.</param>
        private void _InitMappingGroupProgressHandler(MappingGroup groupMapping)
        {
            // The handler is removed before it is attached, so repeated Convert or Validation
            // calls on the same group raise each progress event once.
            if (groupMapping != null)
            {
                groupMapping.RowDataHandled -= groupMapping_RowDataHandled;
                groupMapping.RowDataHandled += groupMapping_RowDataHandled;
            }
        }

        /// <summary>
        /// Adds the MUID renamed to cache.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="oldMuid">The old muid.</param>
        /// <param name="newMuid">The new muid.</param>
        public void AddRenamedMuidToCache(IMUTable table, string oldMuid, string newMuid)
        {
            // If an old MUID is already cached for the table, its first new value is kept and
            // later renames of the same key are ignored; a table seen for the first time gets a
            // new inner dictionary holding this single pair.
            if (_tableMuidRenamedCache.ContainsKey(table))
            {
                var items = _tableMuidRenamedCache[table];
                if (!items.ContainsKey(oldMuid))
                    items.Add(oldMuid, newMuid);
            }
            else
            {
                var newItem = new Dictionary<string, string>() { { oldMuid, newMuid } };
                _tableMuidRenamedCache.Add(table, newItem);
            }
        }

        /// <summary>
        /// Handles the RowDataHandled event of the groupMapping control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MappingRowDataHandledEventArgs"/> instance containing the event data.</param>
        private void groupMapping_RowDataHandled(object sender, MappingRowDataHandledEventArgs e)
        {
            var gm = sender as MappingGroup;
            if (gm != null)
            {
                // The index comes from the list as it is now, so the progress index matches the
                // group's position; a group no longer in the list gives -1 and raises no event.
                var currentTableIndex = _mappingGroups.IndexOf(gm);
                if (currentTableIndex != -1)
                {
                    OnTableRowDataImported(gm.SourceTableName, currentTableIndex, e.CurrentIndex);
                }
            }
        }

        /// <summary>
        /// Posts the handle renamed MUID.
        /// </summary>
        private void _PostHandleRenamedMuid()
        {
            // The node table's renamed MUIDs are written into the link tables that reference
            // nodes.
            IMSMNodeTable nodeTable = null;
            //if Nodes table has been renamed, we need to post-update the changed MUIDs.
            foreach (KeyValuePair<IMUTable, Dictionary<string, string>> renamedMuids in _tableMuidRenamedCache)
            {
                // Only the first node table met while enumerating the cache is used; renames
                // cached for other tables are not written anywhere here.
                if (renamedMuids.Key is IMSMNodeTable)
                {
                    nodeTable = renamedMuids.Key as IMSMNodeTable;
                    break;
                } 
            }

            if (nodeTable != null)
            {
                var nodeMuids = _tableMuidRenamedCache[nodeTable];
                foreach (var fromTolinkGroup in _mappingGroups)
                {
                    // Only groups whose target table resolves to a from/to node table through the
                    // node table's table collection are updated; all other groups are passed over.
                    if (nodeTable.DataTables.GetCSTable(fromTolinkGroup.TargetTableName) is IMUFromToNodesTable)
                    {
                        // The from-node column is rewritten only if the group maps it. Each cached
                        // pair turns into an update with the condition string "_FromNodeID=N1"
                        // when old MUID N1 was renamed, which sets that column to the new MUID.
                        var fromMapping = fromTolinkGroup.Mappings.Find(x => x.TargetColumn == "_FromNodeID");
                        if (fromMapping != null)
                        {
                            foreach (var muidpair in nodeMuids)
                            {
                                var oldValue = string.Format("_FromNodeID={0}", muidpair.Key);
                                ((BaseDataSource)nodeTable.DataTables.DataSource).UpdateStringsWhere(fromTolinkGroup.TargetTableName, "_FromNodeID", muidpair.Value, oldValue, null);
                            }
                        }
                        // The same rewrite is applied to the to-node column, on its own, when the
                        // group maps _ToNodeID.
                        var toMapping = fromTolinkGroup.Mappings.Find(x => x.TargetColumn == "_ToNodeID");
                        if (toMapping != null)
                        {
                            foreach (var muidpair in nodeMuids)
                            {
                                var oldValue = string.Format("_ToNodeID={0}", muidpair.Key);
                                ((BaseDataSource)nodeTable.DataTables.DataSource).UpdateStringsWhere(fromTolinkGroup.TargetTableName, "_ToNodeID", muidpair.Value, oldValue, null);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Conversions the specified source.
        /// </summary>
        /// <param name="source">The source dataset.</param>
        /// <param name="target">The target dataset.</param>
        /// <param name="mode">The conversion mode</param>
        public void Convert(ADataSet source, ADataSet target, TransferMode mode = TransferMode.Update)
        {
            // A container target takes the transactional path below; any other target is mapped
            // directly with no transaction or post-processing.
            var targetContainer = target.Data as IDataTableContainer;

            if (targetContainer != null)
            {
                // Command results are collected per target table name and passed to the scenario
                // status sync in the finally block; after a failure this dictionary is emptied
                // first.
                var sqlTransCmds = new Dictionary<string, List<CommandResultInfo>>();
                try
                {
                    // Every group's Map, the MUID rewrite and topology post-processing run inside
                    // this one transaction, so a failure at any step leaves the target without
                    // partial rows.
                    targetContainer.DataSource.ExecuteSqlNonQuery("BEGIN TRANSACTION;", null);
                    for (int i = 0; i < _mappingGroups.Count; i++)
                    {
                        var groupMapping = _mappingGroups[i];
                        if (PreviewMode == PreviewModeEnum.PartialPreview)
                        {
                            // Partial preview caps each group at one row per field mapping, plus
                            // one, plus one per geometry coordinate or expression mapping. For
                            // example, 3 field mappings and a geometry mapping with 2 coordinate
                            // and 1 expression entries give 3 + 1 + 2 + 1 = 7. The cap is written
                            // onto the group and stays there after this call.
                            groupMapping.CountLimit = groupMapping.Mappings.Count + 1;
                            if (groupMapping.GeometryMapping != null)
                                groupMapping.CountLimit += groupMapping.GeometryMapping.SrcTargetCoordinateMappings.Count +
                                                           groupMapping.GeometryMapping.SrcExpressionTargetMappings.Count;
                        }

                        // Attaching the handler here means progress events come only from groups
                        // mapped while this method runs.
                        _InitMappingGroupProgressHandler(groupMapping);
                        // If any earlier group writes to the same target table, this group is
                        // switched to Update whatever mode it was configured with. The change is
                        // stored on the group, so it also holds for later runs.
                        for (int j = 0; j < i; j++)
                        {
                            if (_mappingGroups[j].TargetTableName == groupMapping.TargetTableName)
                            {
                                groupMapping.TransferMode = TransferMode.Update;
                                break;
                            }
                        }

                        // Each group maps into a fresh dataset wrapper around the same container,
                        // so all groups write into the one transaction.
                        var newSource = new ADataSet {Data = targetContainer};
                        object outputParameters;
                        // The group's output is expected to be a list of command results; the "as"
                        // cast yields null for any other type.
                        groupMapping.Map(source, newSource, out outputParameters);
                        // Groups that share a target table collect their command results under
                        // that table's name.
                        if (sqlTransCmds.ContainsKey(groupMapping.TargetTableName))
                            sqlTransCmds[groupMapping.TargetTableName].AddRange(outputParameters as List<CommandResultInfo>);
                        else
                            sqlTransCmds.Add(groupMapping.TargetTableName, outputParameters as List<CommandResultInfo>);
                    }
                    // This runs only after every group has been mapped, so all node renames are
                    // cached before the link tables' node columns are rewritten, and still inside
                    // the transaction.
                    _PostHandleRenamedMuid();

                    if (_isTopologyEnable)
                    {
                        // The defaults are 0.1 and false. A value that is present but fails to
                        // parse still overwrites them, because TryParse sets its out value to 0 or
                        // false on failure.
                        var snapTolerance = 0.1;
                        var geoFromConnection = false;
                        if (JobTopologies.ContainsKey(ImportPropertyJobTopologyConst.JobTopologySnapToleranceName))
                        {
                            double.TryParse(JobTopologies[ImportPropertyJobTopologyConst.JobTopologySnapToleranceName].TopologyValue, out snapTolerance);
                        }
                        if (JobTopologies.ContainsKey(ImportPropertyJobTopologyConst.JobTopologyGeoFromConnectionName))
                        {
                            bool.TryParse(JobTopologies[ImportPropertyJobTopologyConst.JobTopologyGeoFromConnectionName].TopologyValue, out geoFromConnection);
                        }
                        // Post-processing runs for every group in list order and gets both the
                        // original source and the target container.
                        foreach (var groupMapping in _mappingGroups)
                        {
                            groupMapping.PostProcess(source, targetContainer, snapTolerance, geoFromConnection);
                        }
                    }

                    // The commit is reached only after mapping, the MUID rewrite and any topology
                    // work have all finished without an exception.
                    targetContainer.DataSource.ExecuteSqlNonQuery("COMMIT;", null);
                }
                catch (Exception)
                {
                    // Any exception rolls back the whole transaction, drops the collected command
                    // results and rethrows the original exception with its stack trace.
                    targetContainer.DataSource.ExecuteSqlNonQuery("ROLLBACK;", null);
                    sqlTransCmds.Clear();
                    throw;
                }                
                finally
                {
                    // These run after both success and failure: the undo/redo buffer is cleared,
                    // and the scenario status is synced with the collected commands, which are
                    // empty after a rollback.
                    targetContainer.UndoRedoManager.ClearUndoRedoBuffer();
                    targetContainer.DataSource.ScenarioManager.ForceSyncCurScenarioStatus(sqlTransCmds);
                }
            }
            else
            {
                // Without a container target, groups map straight into the target. This path
                // attaches no progress handler, forces no Update mode on shared targets, and runs
                // no MUID rewrite or topology post-processing; output parameters are discarded.
                for (int i = 0; i < _mappingGroups.Count; i++)
                {
                    var groupMapping = _mappingGroups[i];
                    if (PreviewMode == PreviewModeEnum.PartialPreview)
                    {
                        groupMapping.CountLimit = groupMapping.Mappings.Count + 1;
                        if (groupMapping.GeometryMapping != null)
                            groupMapping.CountLimit += groupMapping.GeometryMapping.SrcTargetCoordinateMappings.Count +
                                                       groupMapping.GeometryMapping.SrcExpressionTargetMappings.Count;
                    }
                    object outputParameters;
                    groupMapping.Map(source, target, out outputParameters);
                }
            }
        }

        /// <summary>
        /// Validations the specified conversions required by multiple files.
        /// </summary>
        /// <param name="source">The source dataset.</param>
        /// <param name="target">The target dataset.</param>
        /// <param name="validationMsg">The validation MSG.</param>
        /// <returns></returns>
        public bool Validation(ADataSet source, ADataSet target, out List<ValidationMessage> validationMsg)
        {
            // The list is created before any work, so callers get a list even when there are no
            // groups.
            validationMsg = new List<ValidationMessage>();
            //Update Status Code Cache if the data has Status Code Table.
            var targetContainer = target.Data as IDataTableContainer;
            if (targetContainer != null)
            {
                // The status code cache is refreshed before any group validates. The explicit cast
                // throws if the table returned is not an IMStatusCode.
                var statusTable = (IMStatusCode)targetContainer.GetCSTable("m_StatusCode");
                statusTable.UpdateStatusCodeCache();
            }

            foreach (MappingGroup groupMapping in _mappingGroups)
            {
                _InitMappingGroupProgressHandler(groupMapping);
                groupMapping.Validation(source, target);
                // Messages are gathered in a fixed order for each group: the group's own, then its
                // geometry mapping's if one exists, then each field mapping's.
                validationMsg.AddRange(groupMapping.ValidationMessage);

                if (groupMapping.GeometryMapping != null)
                    validationMsg.AddRange(groupMapping.GeometryMapping.ValidationMessage);
                foreach (Mapping mapping in groupMapping.Mappings)
                {
                    validationMsg.AddRange(mapping.ValidationMessage);
                }
            }
            // Only Error priority makes validation fail; warnings and lower priorities still
            // return true, and an empty message list returns true.
            return !validationMsg.Exists(x => x.Priority == MsgPriority.Error); //if no error, return true
        }
        #region Static Methods

        /// <summary>
        /// These exact, case-sensitive target names send a field to the geometry mapping rather
        /// than to a plain column mapping; any other spelling or casing becomes a normal mapping.
        /// </summary>
        private static bool _IsGeometryConstField(string targetField)
        {
            return targetField == "geometry" ||  //WKT
                   targetField == "X" ||         //Node - X
                   targetField == "Y" ||         //Node - Y
                   targetField == "FromX" ||     //Link - FromX
                   targetField == "FromY" ||     //Link - FromY
                   targetField == "ToX" ||       //Link - ToX
                   targetField == "ToY";         //Link - ToY
        }

        /// <summary>
        /// An exact, case-sensitive match against three provider type strings; the job factory uses
        /// the result as GeometryEnable.
        /// </summary>
        public static bool IsGeoMandatory(string targetProviderType)
        {
            return targetProviderType == "ShapeFile" || targetProviderType == "XMLFile"||targetProviderType=="Geodatabse";
        }

        /// <summary>
        /// Returns the partner coordinate of a pair. For example, "FromY" gives "FromX" and "X"
        /// gives "Y"; "geometry" or any other name gives null.
        /// </summary>
        private static string _GetMatchedTargetGeometryField(string coordinateField)
        {
            string geoField = null;
            switch (coordinateField)
            {
                case "X":geoField = "Y";break;
                case "Y":geoField = "X"; break;
                case "FromX":geoField = "FromY"; break;
                case "FromY":geoField = "FromX"; break;
                case "ToX":geoField = "ToY"; break;
                case "ToY":geoField = "ToX"; break;
            }
            return geoField;
        }

        /// <summary>
        /// Creates the convert using the specified mappings.
        /// </summary>
        /// <param name="mappings">The mappings.</param>
        /// <param name="mode">The mode.</param>
        /// <returns></returns>
        public static Converter CreateConvert(List<TableFieldsDefinition> mappings, TransferMode mode)
        {
            // The given mode is set both on the converter and on every group it builds; preview
            // starts off.
            Converter convert = new Converter { TransferMode = mode, PreviewMode = PreviewModeEnum.NoPreview };
            // The log writer is resolved from the Enterprise Library container, so that container
            // must be configured before this factory is called.
            LogWriter writer = EnterpriseLibraryContainer.Current.GetInstance<LogWriter>();
            TraceManager tracer = new TraceManager(writer);
            convert.Tracer = tracer;
            foreach (var tableMapping in mappings)
            {
                // A table definition with no source name produces no group at all, so it never
                // appears in MappingGroups.
                if (string.IsNullOrEmpty(tableMapping.Table.Source))
                    continue;
                MappingGroup group = new MappingGroup(convert)
                {
                    SourceTableName = tableMapping.Table.Source,
                    TargetTableName = tableMapping.Table.Target,
                    TransferMode = mode
                };

                var geoMappingsToParse = new Dictionary<string, string>();
                var geoExpressionMappingsToParse = new Dictionary<MathExpression, string>();

                foreach (var fieldMapping in tableMapping.Fields)
                {
                    // A field is skipped if it has neither a source column nor an expression, or
                    // if it has no target.
                    if (string.IsNullOrEmpty(fieldMapping.Source) && string.IsNullOrEmpty(fieldMapping.Expression))
                        continue;

                    if (string.IsNullOrEmpty(fieldMapping.Target))
                        continue;
                    //Primary key(MUID) mappings
                    if (fieldMapping.Target.ToLower() == "muid")
                    {
                        if (!string.IsNullOrEmpty(fieldMapping.Expression))
                        {
                            var mathExp = new MathExpression(fieldMapping.Expression);
                            group.PrimaryMapping = new Mapping(mathExp, fieldMapping.Target) { Converter = convert };
                        }
                        else
                            group.PrimaryMapping = new Mapping(fieldMapping.Source, fieldMapping.Target) { Converter = convert };
                    }
                    else
                    {
                        var targetField = fieldMapping.Target;
                        //1.const mapping
                        if (!_IsGeometryConstField(targetField))
                        {
                            Mapping mapping;
                            if (!string.IsNullOrEmpty(fieldMapping.Expression))
                            {
                                var mathExp = new MathExpression(fieldMapping.Expression);
                                mapping = new Mapping(mathExp, fieldMapping.Target) { Converter = convert };

                            }
                            else
                                mapping = new Mapping(fieldMapping.Source, fieldMapping.Target) { Converter = convert };

                            group.Mappings.Add(mapping);

                        }
                        else
                        {
                            //accumulate geometry mapping first
                            if (string.IsNullOrEmpty(fieldMapping.Expression))
                                geoMappingsToParse.Add(fieldMapping.Source, fieldMapping.Target);
                            else
                                geoExpressionMappingsToParse.Add(new MathExpression(fieldMapping.Expression), fieldMapping.Target);
                        }
                    }
                }
                // A group gets a GeoMapping only if at least one geometry field was collected;
                // otherwise GeometryMapping stays unset.
                if (geoMappingsToParse.Count > 0 || geoExpressionMappingsToParse.Count > 0)
                {
                    group.GeometryMapping = new GeoMapping(geoMappingsToParse, geoExpressionMappingsToParse);
                }
                convert.MappingGroups.Add(group);
            }
            return convert;
        }

        /// <summary>
        /// Creates use for job configuration
        /// </summary>
        public static Converter CreateConvert(JobConfiguration job, List<SectionConfiguration> jobSections)
        {
            // Starts in Update mode; a parsable JobMode property overrides it.
            Converter convert = new Converter { TransferMode = TransferMode.Update, PreviewMode = PreviewModeEnum.NoPreview };
            LogWriter writer = EnterpriseLibraryContainer.Current.GetInstance<LogWriter>();
            TraceManager tracer = new TraceManager(writer);
            convert.Tracer = tracer;

            // If the job's enabled value converts to false, the converter is returned with no
            // groups, variables or topology settings. Convert.ToBoolean throws on text other than
            // true or false.
            if (System.Convert.ToBoolean(job.Job.Value))
            {
                #region Job Properties & variables & Topologies

                // Each job property is tested against all five node kinds. Variable and topology
                // items go into dictionaries whose Add throws on a repeated property name.
                foreach (var jv in job.JobProps)
                {
                    if (jv.JobNodeType == JobNodeType.Variable)
                        convert.IsJobVariableEnable = System.Convert.ToBoolean(jv.Value);
                    if (jv.JobNodeType == JobNodeType.VariableItem)
                        convert.JobVariables.Add(jv.Property, new JobVariable(jv.Property, jv.Value));
                    if (jv.JobNodeType == JobNodeType.Topology)
                        convert.IsTopologyEnable = System.Convert.ToBoolean(jv.Value);
                    if (jv.JobNodeType == JobNodeType.TopologyItem)
                        convert.JobTopologies.Add(jv.Property, new JobTopology(jv.Property, jv.Value));
                    if (jv.JobNodeType == JobNodeType.JobProperty && jv.Property == "JobMode")
                    {
                        TransferMode parsedMode;
                        // A JobMode value that fails to parse leaves the current transfer mode as
                        // it was.
                        if (Enum.TryParse<TransferMode>(jv.Value, out parsedMode))
                            convert.TransferMode = parsedMode;
                    }
                }

                // Geometry parsing is enabled only for the three provider types that
                // IsGeoMandatory accepts; the TargetType entry is read without a null check.
                convert.GeometryEnable = IsGeoMandatory(job["TargetType"].Value);
                #endregion

                #region Job sections
                foreach (var jobDetail in jobSections)
                {
                    // Disabled sections create no group.
                    if (!System.Convert.ToBoolean(jobDetail.Section.Value))
                        continue;

                    var srcTbl = jobDetail["Source"].Value;
                    var targetTbl = jobDetail["Target"].Value;
                    // Filter, Sort and Distinct are optional and stay null when the section lacks
                    // them; Source and Target are read without that check.
                    var filter = jobDetail["Filter"] != null ? jobDetail["Filter"].Value : null;
                    var sort = jobDetail["Sort"] != null ? jobDetail["Sort"].Value : null;
                    var distinct = jobDetail["Distinct"] != null ? jobDetail["Distinct"].Value : null;
                    var selectionMode = jobDetail["SelectionMode"];
                    // Update is the intended default, but if a SelectionMode is present and fails
                    // to parse, Enum.TryParse sets the mode to the enum's default value.
                    var transferMode = TransferMode.Update;
                    if (selectionMode != null)
                        Enum.TryParse<TransferMode>(selectionMode.Value, out transferMode);

                    MappingGroup group = new MappingGroup(convert)
                    {
                        SourceTableName = srcTbl,
                        TargetTableName = targetTbl,
                        FilterExpression = filter,
                        SortExpression = sort,
                        DistinctExpression = distinct,
                        TransferMode = transferMode
                    };

                    var geoExpressionMappingsToParse = new Dictionary<MathExpression, string>();
                    var geoMappingsToParse = new Dictionary<string, string>();

                    // Only assignment items are mapped; other section properties are ignored here.
                    foreach (var assignment in jobDetail.SectionProps.FindAll(x => x.TableNodeType == TableNodeType.AssignmentItem))
                    {
                        #region Fields mapping analysis

                        // An assignment with an empty value is skipped, so it creates no mapping.
                        if (string.IsNullOrEmpty(assignment.Value))
                            continue;

                        // This check comes before the MUID and geometry checks. An assignment
                        // whose property names a job variable therefore maps into that variable
                        // object rather than into a column, even if the name is muid or a
                        // coordinate field.
                        if (convert.JobVariables.ContainsKey(assignment.Property))//Variables
                        {
                            if (assignment.IsExpression)
                                group.Mappings.Add(new Mapping(new MathExpression(assignment.Value), convert.JobVariables[assignment.Property]) { Converter = convert });
                            else
                                group.Mappings.Add(new Mapping(assignment.Value, convert.JobVariables[assignment.Property]) { Converter = convert });
                        }
                        //Primary key(MUID) mappings
                        else if (assignment.Property.ToLower() == "muid")
                        {
                            // The MUID is matched case-insensitively; a later MUID assignment
                            // replaces the earlier primary mapping.
                            if (assignment.IsExpression)
                                group.PrimaryMapping = new Mapping(new MathExpression(assignment.Value), assignment.Property) { Converter = convert };
                            else
                                group.PrimaryMapping = new Mapping(assignment.Value, assignment.Property) { Converter = convert };
                        }
                        else //Normal property mappings
                        {
                            string targetField = assignment.Property;
                            //1.const mapping
                            if (!_IsGeometryConstField(targetField))
                            {
                                Mapping mapping;
                                if (assignment.IsExpression)
                                    mapping = new Mapping(new MathExpression(assignment.Value), assignment.Property) { Converter = convert };
                                else
                                    mapping = new Mapping(assignment.Value, assignment.Property) { Converter = convert };

                                group.Mappings.Add(mapping); //TargetColumn = targetField
                            }
                            else  //2.Geometry field mapping
                            {
                                //accumulate geometry mapping first  
                                if (!assignment.IsExpression)
                                    geoMappingsToParse.Add(assignment.Value, assignment.Property);
                                else
                                    geoExpressionMappingsToParse.Add(new MathExpression(assignment.Value), assignment.Property);
                            }
                        }

                        #endregion
                    }

                    // As in the table-definition factory, one GeoMapping holds all coordinate and
                    // expression geometry assignments of the section.
                    if (geoExpressionMappingsToParse.Count > 0 || geoMappingsToParse.Count > 0)
                    {
                        group.GeometryMapping = new GeoMapping(geoMappingsToParse, geoExpressionMappingsToParse);
                    }
                    // A section is added as a group even if every assignment was skipped and it
                    // has no mappings.
                    convert.MappingGroups.Add(group);
                }
                #endregion
            }
            return convert;
        }
        #endregion
    }
}
