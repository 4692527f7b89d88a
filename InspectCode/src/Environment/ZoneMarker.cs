/*
 * Declares that components in this namespace require the InspectCode environment zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.CommandLine.InspectCode.Environment
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IInspectCodeEnvironmentZone>
  {
  }
}
