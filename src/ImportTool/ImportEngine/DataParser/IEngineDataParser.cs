using System.Data;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser
{
    /// <summary> Interface used for datasource parsers. </summary>
    /// <remarks> Datasource parsers are in charge of reading or writing data.</remarks>
    public interface IEngineDataParser
    {
        /// <summary>
        /// Method that parses data from a particular data source.
        /// </summary>
        /// <returns>A dataset that acts as the primary data structure for the import engine.</returns>
        DataSet ParseData();

        /// <summary>
        /// Saves modified data back into the underlying datasource.
        /// </summary>
        /// <param name="ds">The dataset to save.</param>
        void SaveData(DataSet ds);
    }
}
