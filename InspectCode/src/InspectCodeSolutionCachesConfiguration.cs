/*
 * Supplies the location for solution caches to the command-line base configuration.
 * CachesHomeDirectory is read from the inspect-code settings once, at construction, and is later
 * returned as the custom caches location. A log line records whether that path is empty, which
 * means the default location, or a custom path.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Env.Components;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.Util;
using JetBrains.UI.CommandLine;
using JetBrains.DataFlow;
using JetBrains.CommandLine.InspectCode.Settings;
using JetBrains.CommandLine.Common.Logging;

namespace JetBrains.CommandLine.InspectCode
{
  [SolutionInstanceComponent]
  public class InspectCodeSolutionCachesConfiguration : CLTSolutionCachesConfiguration
  {

    private readonly FileSystemPath myCachesHomeDirectory;

    public InspectCodeSolutionCachesConfiguration(Lifetime lifetime, IInspectCodeSettings settings, IToolLogger logger,
      ISettingsStore settingsStore, ISolution solution, IApplicationDescriptor applicationDescriptor, ProductSettingsLocation productSettingsLocation, 
      SolutionSettingsStoragePersonal needToBeReady, SolutionSettingsStorageShared needToBeReady2) : base(lifetime, settingsStore, solution, applicationDescriptor, productSettingsLocation, needToBeReady, needToBeReady2)
    {
      // The path is captured only once here, so this instance does not see later changes to the
      // settings value.
      myCachesHomeDirectory = settings.CachesHomeDirectory;
      if (myCachesHomeDirectory.IsNullOrEmpty())
        logger.Info("Default location will be used to store solution caches.");
      else
        logger.Info("Custom location will be used to store solution caches. Path: {0}", myCachesHomeDirectory.QuoteIfNeeded());
    }

    /// <summary>
    /// Returns the captured path unchanged, even when it is null or empty; the constructor's log
    /// calls that case the default location.
    /// </summary>
    protected override FileSystemPath CustomCachesLocation
    {
      get { return myCachesHomeDirectory; }
    }
  }
}
