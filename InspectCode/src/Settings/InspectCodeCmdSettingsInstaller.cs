/*
 * At shell startup, when the NoSolutionWideAnalysis option is set, writes VISIBLE_FILES as the
 * analysis scope and logs it; otherwise it writes nothing. InspectCodeRunner.Run compares this
 * setting with WHOLE_SOLUTION to choose its path.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.ReSharper.Daemon;
using JetBrains.CommandLine.Common.Logging;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class InspectCodeCmdSettingsInstaller
  {
    public InspectCodeCmdSettingsInstaller(IInspectCodeSettings cmdSettings, ISettingsStore settingsStore,
      InspectCodeCmdSettingsStorageMountingPointProvider mountingPointProvider, IProductNameAndVersion appDescriptor,
      IToolLogger logger)
    {
      if (cmdSettings.NoSolutionWideAnalysis)
      {
        // The binding covers only the provider's own mount points, so the value goes into that
        // command-line storage and not into any other settings layer.
        var storage = settingsStore.BindToMountPoints(mountingPointProvider.Items, null, BindToContextFlags.DoMeSlowly_IWillDisposeSettingsStoreSoon);
        storage.SetValue(HighlightingSettingsAccessor.AnalysisEnabled, AnalysisScope.VISIBLE_FILES);
        logger.Info("Disabled solution-wide analysis according to {0} cmdSettings.", appDescriptor.ProductName);
      }
    }
  }

}
