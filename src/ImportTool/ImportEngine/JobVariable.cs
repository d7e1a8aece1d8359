using System;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
	/// <summary>
	/// Information of variable in the job file
	/// </summary>
	public class JobVariable
	{
		/// <container name="name">Variable Name</container>
		public string VarName { get; private set; }
		/// <container name="type">Variable Type</container>
		public Type VarType { get; private set; }
		/// <container name="value">Variable Value</container>
		public object Value { get; set; }

		/// <container name="constructor">
		/// Variable constructor.
		/// </container>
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

	/// <container name="type">
	/// Information of topology in the job file.
	/// </container>
	public class JobTopology
	{
		/// <container name="name">Topology Name</container>
		public string TopologyName { get; private set; }
		/// <container name="value">Topology Value</container>
		public string TopologyValue { get; private set; }

		/// <container name="constructor">
		/// Topology constructor.
		/// </container>
		public JobTopology(string topoName, string topoValue)
		{
			TopologyName = topoName;
			TopologyValue = topoValue;
		}
	}
}
