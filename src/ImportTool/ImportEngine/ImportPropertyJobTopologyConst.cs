namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
	public class ImportPropertyJobTopologyConst
	{
		/// <summary>
		/// Job Variable Snap Tolerance
		/// </summary>
		public const string JobTopologySnapToleranceName = "SnapTolerance";
		/// <summary>
		/// Job topology setting names used as lookup keys.
		/// </summary>
		public const string JobTopologyGeoFromConnectionName = "GeoFromConnection";
	}
}
