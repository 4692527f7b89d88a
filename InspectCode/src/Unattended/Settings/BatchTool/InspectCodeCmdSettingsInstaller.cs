/*
 * Writes the command-line choice about solution-wide analysis into the settings store as soon as
 * this component is constructed. The no-swea flag sets the analysis scope to NONE and the swea
 * flag sets it to SOLUTION. With neither flag the store is left untouched, so any default or
 * profile value already there stays in effect.
 */
using JetBrains.Application;
using JetBrains.Application.Hosting;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading.Tasks;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Feature.Services.Protocol;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.CachesHome;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings.BatchTool
{
  [ShellComponent]
  public class InspectCodeCmdSettingsInstaller
  {
    public InspectCodeCmdSettingsInstaller(
      IInspectCodeSettings cmdSettings,
      ISettingsStore settingsStore,
      CommandLineToolStorageMountingPointProvider mountingPointProvider,
      WindowBranding windowBranding,
      ILogger logger)
    {
      // The disable flag is checked first. If both flags are given, disabling wins and the enable
      // branch is skipped.
      if (cmdSettings.NoSolutionWideAnalysis)
      {
        // The store is bound to the command-line tool's storage mount points, and the value is
        // written through that binding.
        settingsStore.BindToMountPoints(mountingPointProvider.Items, mountingPointProvider.Item)
          .SetValue((HighlightingSettings key) => key.AnalysisEnabled, AnalysisScope.NONE);
        logger.Info("Disabled solution-wide analysis according to {0} command line Setting.", windowBranding.ProductDisplayName);
      }
      else if (cmdSettings.SolutionWideAnalysis)
      {
        settingsStore.BindToMountPoints(mountingPointProvider.Items, mountingPointProvider.Item)
          .SetValue((HighlightingSettings key) => key.AnalysisEnabled, AnalysisScope.SOLUTION);
        logger.Info("Enabled solution-wide analysis according to {0} command line Setting.", windowBranding.ProductDisplayName);
      }
    }
  }
}
