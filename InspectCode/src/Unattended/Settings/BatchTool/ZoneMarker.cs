/*
 * Makes this namespace's components require the batch tool environment zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings.BatchTool
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IBatchToolEnvironmentZone>
  {
  }
}
