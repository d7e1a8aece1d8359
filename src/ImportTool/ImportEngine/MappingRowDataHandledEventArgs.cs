/*
 * Event argument types that carry progress positions during mapping. One holds the index of the
 * row just handled, one the index of the row just validated. The third, for a mapping group's
 * import, holds the source table name, the group's index and the index of the row handled. Each
 * value is set once in the constructor and cannot be changed afterwards.
 */
using System;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public class MappingRowDataHandledEventArgs : EventArgs
    {
        public int CurrentIndex { get; private set; }

        public MappingRowDataHandledEventArgs(int currentIndex)
        {
            CurrentIndex = currentIndex;
        }
    }

    public class MappingRowDataValidatedEventArgs : EventArgs
    {
        public int CurrentIndex { get; private set; }

        public MappingRowDataValidatedEventArgs(int currentIndex)
        {
            CurrentIndex = currentIndex;
        }
    }

    public class MappingGroupRowDataImportedEventArgs : EventArgs
    {
        public string SrcTableName { get; private set; }
        public int MappingGroupIndex { get; private set; }
        public int CurrentRowHandledIndex { get; private set; }

        public MappingGroupRowDataImportedEventArgs(string srcTableName, int tableIndexInConvertor,
            int currentRowHandledIndex)
        {
            SrcTableName = srcTableName;
            // The constructor's table index is exposed as the mapping group's index.
            MappingGroupIndex = tableIndexInConvertor;
            CurrentRowHandledIndex = currentRowHandledIndex;
        }
    }
}
