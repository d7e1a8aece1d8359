namespace LANNOLOR.Amelia.Tools.ImportUI.Data
{
    /// <summary>
    /// Specific type of the node.
    /// <remarks>Used for the specific actions for the node.</remarks>
    /// </summary>
    public enum JobNodeType
    {
        /// <summary>
        /// This node is the Job node.
        /// </summary>
        Job,
        /// <summary>
        /// This node is the Job property node.
        /// </summary>
        JobProperty,
        /// <summary>
        /// This node is the Variable node.
        /// </summary>
        Variable,
        /// <summary>
        /// This node is the VariableItem node.
        /// </summary>
        VariableItem,
        /// <summary>
        /// This node is the Topology node.
        /// </summary>
        Topology,
        /// <summary>
        /// This node is the TopologyItem node.
        /// </summary>
        TopologyItem,
        /// <summary>
        /// This node is the custom value node.
        /// </summary>
        Customer
    }

    /// <summary>
    /// Specific type of the node.
    /// <remarks>Used for the specific actions for the node.</remarks>
    /// </summary>
    public enum TableNodeType
    {
        /// <summary>
        /// This node is the Section node.
        /// </summary>
        Section,
        /// <summary>
        /// This node is the Section property node.
        /// </summary>
        SectionProperty,
        /// <summary>
        /// This node is the Assignment node.
        /// </summary>
        Assignment,
        /// <summary>
        /// This node is the AssignmentItem node.
        /// </summary>
        AssignmentItem,
        /// <summary>
        /// This node is the custom value node.
        /// </summary>
        Customer
    };

    /// <summary>
    /// Specific value type.
    /// <remarks>Used for combobox and filepath button.</remarks>
    /// </summary>
    public enum ValueType
    {
        /// <summary>
        /// None value type. Used to arbitrary use.
        /// </summary>
        None,
        /// <summary>
        /// The string value type.
        /// </summary>
        String,
        /// <summary>
        /// The bool value type.
        /// </summary>
        Boolean,
        /// <summary>
        /// The file path value type.
        /// </summary>
        FilePath,
        /// <summary>
        /// The file type value type.
        /// </summary>
        FileType,
        /// <summary>
        /// The mask value type.
        /// </summary>
        Mask,
        /// <summary>
        /// The bridge value type.
        /// </summary>
        Bridge,
        /// <summary>
        /// The job mode value type.
        /// </summary>
        JobMode,
        /// <summary>
        /// The custom value type.
        /// </summary>
        Customer
    };

    /// <summary>
    /// Mapping Definition Type
    /// <remarks>Used for updating MappingDataGrid based on user interaction</remarks>
    /// </summary>
    public enum MappingDefinitionType
    {
        /// <summary>
        /// Tables definition direction
        /// </summary>
        TableDefinition,

        /// <summary>
        /// Extended mapping type table
        /// </summary>
        TableAddButton,

        /// <summary>
        /// Fields definition direction
        /// </summary>
        FieldDefinition,

        /// <summary>
        /// Extended mapping type field
        /// </summary>
        FieldAddButton
    }
}
