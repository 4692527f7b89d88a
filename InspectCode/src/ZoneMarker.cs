/*
 * Declares, through a zone marker, that code in this namespace requires IInspectCodeZone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.CommandLine.InspectCode.Unattended;

namespace JetBrains.CommandLine.InspectCode
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IInspectCodeZone>
  {
  }
}
