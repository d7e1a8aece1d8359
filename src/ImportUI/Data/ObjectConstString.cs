/*
 * Holds string constants whose values equal their own names, grouped into three classes for job
 * keywords, table section keywords and table node extension property keys, so these words can be
 * referenced as named constants rather than repeated literals.
 */
using System.Xml.Serialization;
using LANNOLOR.Services.GIS;

namespace LANNOLOR.Amelia.Tools.ImportUI.Data
{
    /// <summary>
    /// Select for job xml
    /// </summary>
    public class JobKeywordConstString
    {
        /// <summary>
        /// Each value is identical to its constant name, so renaming a constant changes only the
        /// name used in code, not the string it holds.
        /// </summary>
        public const string Enabled = "Enabled";
        public const string Source = "Source";
        public const string SourceType = "SourceType";
        public const string SourceMask = "SourceMask";
        public const string Target = "Target";
        public const string TargetType = "TargetType";
        public const string TargetMask = "TargetMask";
        public const string Bridge = "Bridge";
        public const string JobMode = "JobMode";

        public const string Variables = "Variables";


        public const string Topology = "Topology";
    }

    /// <summary>
    /// Select for section xml
    /// </summary>
    public class TableKeywordConstString
    {
        /// <summary>
        /// Several names here repeat those in JobKeywordConstString with the same values; each
        /// class is its own scope, so the equal strings do not clash.
        /// </summary>
        public const string Enabled = "Enabled";
        public const string Source = "Source";
        public const string Target = "Target";
        public const string SelectionMode = "SelectionMode";
        public const string Sort = "Sort";
        public const string Filter = "Filter";
        public const string Distinct = "Distinct";
        public const string LoadCache = "LoadCache";
        public const string SaveTarget = "SaveTarget";

        public const string Assignment = "Assignment";
    }

    /// <summary>
    /// Select for section assignment tableNode extension property
    /// </summary>
    public class TableNodeExtensionPropertyConstString
    {
        /// <summary>
        /// TablePropertyValue.IsExpression uses this key in TableNodeProperties, and the key is
        /// present only while that flag is true.
        /// </summary>
        public const string IsExpression = "IsExpression";
        public const string IsKey = "IsKey";

    }

}
