using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;

namespace JetBrains.CommandLine.InspectCode.Environment
{
  /// <summary>
  /// The environment of the tool: a batch tool.
  /// </summary>
  public interface IInspectCodeEnvironmentZone : IBatchToolEnvironmentZone
  {
  }

  /// <summary>
  /// The tool run from a console: the zone that the program gives the host.
  /// </summary>
  public interface IInspectCodeConsoleEnvironmentZone : IInspectCodeEnvironmentZone, IConsoleEnvironmentZone
  {
  }
}
