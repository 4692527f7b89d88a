/*
 * Activates the PSI language zone, DaemonZone and SweaZone with no conditions, because
 * ActivatorEnabled returns true every time.
 */
using JetBrains.Application.Environment;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Psi;

namespace JetBrains.CommandLine.InspectCode
{
  [ZoneActivator]
  class ZonesActivator : IActivate<IPsiLanguageZone>, IActivate<DaemonZone>, IActivate<SweaZone>
  {
    public bool ActivatorEnabled()
    {
      return true;
    }
  }
}
