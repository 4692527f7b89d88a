using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.CommandLine.InspectCode.Environment;

namespace JetBrains.CommandLine.InspectCode
{
	/// <summary>
	/// Empty type; the zone marker below, not this class, decides which components load.
	/// </summary>
	public class InspectCodeProgram
	{
	}

	/// <summary>
	/// A marker for our application zone, this determines what extensions are loaded.
	/// </summary>
	[ZoneMarker]
	public class ZoneMarker : IRequire<IInspectCodeEnvironmentZone>
	{
	}
}
