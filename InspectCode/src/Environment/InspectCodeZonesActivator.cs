/*
 * Turns on the InspectCode, language, daemon, solution-wide analysis and NuGet zones
 * unconditionally, since ActivatorEnabled returns true without checking anything.
 */
using JetBrains.Application.Environment;
using JetBrains.ProjectModel.NuGet;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Psi;

namespace JetBrains.CommandLine.InspectCode.Environment
{
  [ZoneActivator]
  internal class InspectCodeZonesActivator :
    IActivate<IInspectCodeZone>,
    IActivate<IPsiLanguageZone>,
    IActivate<DaemonZone>,
    IActivate<SweaZone>,
    IActivate<INuGetZone>
  {
    public bool ActivatorEnabled()
    {
      return true;
    }

  }
}
