/*
 * When the shell creates it, writes the solution-wide analysis scope chosen on the command line
 * into the command-line tool's settings mount points, and logs the change. NoSolutionWideAnalysis
 * is checked first, so the scope becomes PROJECT when both flags are set. With neither flag set,
 * nothing is written and the stored setting stays as it was.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings;

[ShellComponent]
public class InspectCodeCmdSettingsInstaller
{
  public InspectCodeCmdSettingsInstaller(IInspectCodeSettings cmdSettings, ISettingsStore settingsStore,
    CommandLineToolStorageMountingPointProvider mountingPointProvider, IWindowBranding windowBranding, ILogger logger)
  {
    if (cmdSettings.NoSolutionWideAnalysis)
    {
      // The scope goes through a store bound to the mount points the provider supplies, and is
      // written to HighlightingSettings.AnalysisEnabled.
      settingsStore.BindToMountPoints(mountingPointProvider.Items, mountingPointProvider.Item,
          BindToContextFlags.IgnoreProviders)
        .SetValue((HighlightingSettings hs) => hs.AnalysisEnabled, AnalysisScope.PROJECT);

      logger.Info("Disabled solution-wide analysis according to {0} command line Setting.", windowBranding.ProductDisplayName);
    }
    else if (cmdSettings.SolutionWideAnalysis)
    {
      settingsStore.BindToMountPoints(mountingPointProvider.Items, mountingPointProvider.Item,
          BindToContextFlags.IgnoreProviders)
        .SetValue((HighlightingSettings hs) => hs.AnalysisEnabled, AnalysisScope.SOLUTION);

      logger.Info("Enabled solution-wide analysis according to {0} command line Setting.", windowBranding.ProductDisplayName);
    }
  }
}
