extern alias InspectCode;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.BuildScript.Application;
using JetBrains.CommandLine.InspectCode.Environment;

namespace JetBrains.CommandLine.InspectCode
{
	/// <summary>
	/// Starts the tool with this assembly; the zone marker below, not this class, decides which
	/// components load.
	/// </summary>
	public class InspectCodeProgram
	{
		public static int Main(string[] args) =>
			InspectCode::JetBrains.CommandLine.InspectCode.InspectCodeProgram.Main(typeof(InspectCodeProgram).Assembly,
				new HostInfo("InspectCode"), new InspectCodeProductInfo(), args);
	}

	/// <summary>
	/// A marker for our application zone, this determines what extensions are loaded.
	/// </summary>
	[ZoneMarker]
	public class ZoneMarker : IRequire<IInspectCodeEnvironmentZone>
	{
	}
}
