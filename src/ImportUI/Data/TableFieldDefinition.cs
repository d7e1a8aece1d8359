/*
 * Names the data columns that carry geometry and builds a geometry from a DataRow, using WKT text,
 * an X/Y point or a from/to line. SourceTargetMapping is the shared base for table and field
 * mappings, and it serializes source, target and mapping type as XML attributes.
 * FieldMappingDefinition adds key, unit, expression and data type attributes.
 * TableFieldsDefinition groups one table mapping with the list of field mappings that belong to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using LANNOLOR.Services.GIS;

namespace LANNOLOR.Amelia.Tools.ImportUI.Data
{
    /// <summary>
    /// def of field
    /// </summary>
    public class ConstField
    {
        public const string GeoX = "X"; 
        public const string GeoY = "Y";
        public const string Geometry = "geometry";
        public const string StartX = "FromX";
        public const string StartY = "FromY";
        public const string EndX = "ToX";
        public const string EndY = "ToY";

        /// <summary>
        /// Compares names with ==, so matching is exact and case-sensitive. A column named "x" is
        /// not treated as geometry.
        /// </summary>
        public static bool IsGeometryField(DataColumn column)
        {
            return column.ColumnName == Geometry || column.ColumnName == GeoX || column.ColumnName == GeoY ||
                   column.ColumnName == StartX || column.ColumnName == StartY || column.ColumnName == EndX || column.ColumnName == EndY;
        }

        /// <summary>
        /// The checks run in a fixed order: a "geometry" column first, then both X and Y, and
        /// otherwise a two-point line. A row with X, Y and FromX columns therefore yields a Point.
        /// </summary>
        public static IGeometry GetServiceGeometry(DataRow dr)
        {
            var columns = dr.Table.Columns;

            if (columns.IndexOf(Geometry) != -1 )
            {
                // The cell value is converted to text and parsed as WKT by the import engine's geo
                // API.
                return ImportTool.ImportEngine.DataParser.ImportGeoApi.GetServiceGeometryFromWKT(dr[Geometry].ToString());
            }
            
            // Both X and Y must exist; a table with X alone falls through to the line case.
            if ( columns.IndexOf(ConstField.GeoX) != -1 && columns.IndexOf(ConstField.GeoY) != -1)
            {
                // The cells must hold boxed doubles; DBNull or another numeric type throws
                // InvalidCastException on the cast.
                return new Point(new Position((double)dr[GeoX], (double)dr[GeoY]));
            }

            // This fallback needs FromX, FromY, ToX and ToY; a missing column makes the DataRow
            // indexer throw ArgumentException.
            var l = new LineString();

            l.Coordinates.Add(new Position((double)dr[StartX], (double)dr[StartY]));
            l.Coordinates.Add(new Position((double)dr[EndX], (double)dr[EndY]));
            return l;
        }
    }

    /// <summary>
    /// SourceTarget
    /// </summary>
    [Serializable]
    public abstract class SourceTargetMapping
    {
        /// <summary>
        /// A parameterless constructor is kept so XmlSerializer can create derived instances before
        /// filling in their attributes.
        /// </summary>
        public SourceTargetMapping()
        {
            
        }
        public SourceTargetMapping(string source, string target, MappingDefinitionType defineType)
        {
            Target = target;
            Source = source;
            MappingDefineType = defineType;

        }

        /// <summary>
        /// Source
        /// </summary>
        [XmlAttribute("source")]
        public string Source
        {
            get; set;
        }
        /// <summary>
        /// Target
        /// </summary>
        private string _target;
        /// <summary>
        /// Backed by an explicit field, but it behaves like the auto-property Source.
        /// </summary>
        [XmlAttribute("target")]
        public string Target
        {
            get
            {
                return _target;
            }
            set
            {
                _target = value;
            }
        }

        /// <summary>
        /// mappingType
        /// </summary>
        [XmlAttribute("mappingType")]
        public MappingDefinitionType MappingDefineType
        {
            get; set;
        }


    }

    /// <summary>
    /// TableMapping
    /// </summary>
    [Serializable]
    public class TableMappingDefinition : SourceTargetMapping
    {
        public TableMappingDefinition()
        {
            
        }

        public TableMappingDefinition(string source, string target, MappingDefinitionType defineType)
            : base(source, target, defineType)
        {
            Target = target;
            Source = source;
            MappingDefineType = defineType;
        }


    }

    /// <summary>
    /// FieldMapping
    /// </summary>
    [Serializable]
    public class FieldMappingDefinition : SourceTargetMapping
    {

        public FieldMappingDefinition()
        {
            
        }

        public FieldMappingDefinition(string source, string target, MappingDefinitionType defineType)
            : base(source, target, defineType)
        {
            Target = target;
            Source = source;
            MappingDefineType = defineType;
        }

        /// <summary>
        /// IsKey
        /// </summary>
        [XmlAttribute("isKey")]
        public bool IsKey
        {
            // Written as the "isKey" attribute; false is the default when the attribute is absent.
            get; set;
        }

        /// <summary>
        /// UnitDescription
        /// </summary>
        [XmlAttribute("unit")]
        public string UnitDescription
        {
            get; set;
        }


        /// <summary>
        /// Expression
        /// </summary>
        [XmlAttribute("expression")]
        public string Expression
        {
            // Written as the "expression" attribute alongside the source and target from the base
            // class.
            get; set;
        }


        /// <summary>
        /// DataType
        /// </summary>
        [XmlAttribute("dataType")]
        public DbType DataType
        {
            // A DbType enum, which XmlSerializer writes by member name rather than by number.
            get; set;
        }


    }


    /// <summary>
    /// TableFields
    /// </summary>
    [Serializable]
    public class TableFieldsDefinition
    {
        /// <summary>
        /// Describes the table-level source and target that the entries in Fields belong to.
        /// </summary>
        public TableMappingDefinition Table { get; set; }

        private List<FieldMappingDefinition> _fields = new List<FieldMappingDefinition>();

        public List<FieldMappingDefinition> Fields
        {
            get
            {
                return _fields;
            }
            // Replaces the whole list, so field mappings loaded from XML or built elsewhere take
            // effect at once.
            set
            {
                _fields = value;
            }
        }
    }




}
