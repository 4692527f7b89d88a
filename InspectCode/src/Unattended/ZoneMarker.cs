/*
 * Makes this namespace's components require the InspectCode zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IInspectCodeZone>
  {
  }
}
