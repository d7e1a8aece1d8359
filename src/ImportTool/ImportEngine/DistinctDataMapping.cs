/*
 * Builds a composite key from chosen columns of one row, taken from either a DataRow or a
 * name-to-value dictionary, so that rows can be grouped by equal values in those columns. Columns
 * the row lacks are skipped, and a repeated column name keeps its first value. Equals and
 * GetHashCode look only at the stored names and values, so instances can act as dictionary or set
 * keys.
 */
using System.Collections.Generic;
using System.Data;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public class DistinctDataMapping
    {
        /// <summary>
        /// Column name to cell value. Equals and GetHashCode do not depend on the order of entries.
        /// </summary>
        private readonly Dictionary<string, object> _keys = new Dictionary<string, object>();
        public DistinctDataMapping(DataRow rowData, string[] columns)
        {
            foreach (var column in columns)
            {
                if (rowData.Table.Columns.Contains(column) && !_keys.ContainsKey(column))
                {
                    _keys.Add(column, rowData[column]);
                }
            }
        }

        public DistinctDataMapping(Dictionary<string, object> ameliaRowData, string[] columns)
        {
            foreach (var column in columns)
            {
                if (ameliaRowData.ContainsKey(column) && !_keys.ContainsKey(column))
                {
                    _keys.Add(column, ameliaRowData[column]);
                }
            }
        }

        public Dictionary<string, object> Key
        {
            get { return _keys; }
        }

        public override int GetHashCode()
        {
            var hashCode = 0;
            foreach (var kvp in _keys)
            {
                // Summing the value hashes makes the result independent of order, and a null value
                // counts as zero. Keys that Equals treats as equal therefore get equal hashes.
                hashCode += (kvp.Value?.GetHashCode() ?? 0)*10000;
            }
            return hashCode;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DistinctDataMapping;
            if (other == null || other.Key.Count != _keys.Count) return false;
            var isEqual = true;
            foreach (var kv in other.Key)
            {
                // Equal means the same count of columns and, for each column, values equal by
                // object.Equals.
                if (!_keys.ContainsKey(kv.Key) || !Equals(_keys[kv.Key], kv.Value))
                {
                    isEqual = false;
                    break;
                }
            }

            return isEqual;
        }
    }
}
