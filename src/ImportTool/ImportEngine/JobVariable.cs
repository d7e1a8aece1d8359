using System;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
	/// <summary>
	/// Information of variable in the job file
	/// </summary>
	public class JobVariable
	{
		/// <summary>Variable Name</summary>
		public string VarName { get; private set; }
		/// <summary>Variable Type</summary>
		public Type VarType { get; private set; }
		/// <summary>Variable Value</summary>
		public object Value { get; set; }

		/// <summary>
		/// Variable constructor.
		/// </summary>
		public JobVariable(string varName, string varType)
		{
			VarName = varName;
			// The type names are matched case-sensitively. Any other spelling, such as "Int" or
			// "float", throws, so a job file with an unknown type fails to load. Value is not
			// checked against VarType.
			switch (varType)
			{
				case "int":
					VarType = typeof(Int32);
					break;
				case "bool":
					VarType = typeof(Boolean);
					break;
				case "datetime":
					VarType = typeof(DateTime);
					break;
				case "double":
					VarType = typeof(Double);
					break;
				case "string":
					VarType = typeof(String);
					break;
				default:
					throw new Exception("Not support variable type.");
			}
		}
	}

	/// <summary>
	/// Information of topology in the job file.
	/// </summary>
	public class JobTopology
	{
		/// <summary>Topology Name</summary>
		public string TopologyName { get; private set; }
		/// <summary>Topology Value</summary>
		public string TopologyValue { get; private set; }

		/// <summary>
		/// Topology constructor.
		/// </summary>
		public JobTopology(string topoName, string topoValue)
		{
			TopologyName = topoName;
			TopologyValue = topoValue;
		}
	}
}
