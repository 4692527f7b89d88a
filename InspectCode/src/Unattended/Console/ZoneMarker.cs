/*
 * Declares that components in this namespace require the command-line tools' console environment
 * zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;

namespace JetBrains.CommandLine.InspectCode.Unattended.Console
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IConsoleEnvironmentZone>
  {
  }
}
