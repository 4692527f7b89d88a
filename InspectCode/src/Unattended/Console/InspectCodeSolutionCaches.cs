/*
 * Solution caches component for the command-line run that can move cache storage: it forwards
 * everything else to the CltSolutionCaches base, reads the caches home directory from the
 * InspectCode settings at construction, logs which location applies, and returns that path through
 * the CustomCachesLocation override.
 */
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.DataFlow;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Console
{
  [SolutionInstanceComponent]
  public class InspectCodeSolutionCaches : CltSolutionCaches
  {
    /// <summary>
    /// Read once in the constructor and never reassigned.
    /// </summary>
    private readonly FileSystemPath myCachesHomeDirectory;

    public InspectCodeSolutionCaches(Lifetime lifetime,
                                     IInspectCodeSettings settings,
                                     ILogger logger,
                                     ISettingsStore settingsStore,
                                     ISolution solution,
                                     IApplicationHost applicationHost,
                                     SolutionSettingsReadyForSolutionInstanceComponent solutionSettingsReadyForSolutionInstanceComponent,
                                     DbDriverManager driverManager,
                                     PolymorphicMarshallers polymorphicMarshallers,
                                     IShellLocks taskHost)
      : base(lifetime,
             logger,
             settingsStore,
             solution,
             applicationHost,
             solutionSettingsReadyForSolutionInstanceComponent,
             driverManager,
             polymorphicMarshallers,
             taskHost)
    {
      myCachesHomeDirectory = settings.CachesHomeDirectory;
      // A null or empty path is logged as the default location; the value itself is stored
      // unchanged either way.
      if (myCachesHomeDirectory.IsNullOrEmpty())
        logger.Verbose("Default location will be used to store solution caches.");
      else
        logger.Verbose("Custom location will be used to store solution caches. Path: {0}", myCachesHomeDirectory);
    }


    /// <summary>
    /// Returns the stored path as is, null or empty included, leaving the base class to decide what
    /// such a value means.
    /// </summary>
    protected override FileSystemPath CustomCachesLocation
    {
      get { return myCachesHomeDirectory; }
    }
  }
}
