/*
 * Lets the user choose where solution caches are stored. The constructor keeps the settings'
 * CachesHomeDirectory, logs whether a default or custom location applies, and passes every other
 * dependency to CltSolutionCaches. The stored path is then returned from the CustomCachesLocation
 * override.
 */
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Caches;
using JetBrains.CommandLine.Common.Console.Util;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Application;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  [SolutionInstanceComponent]
  public class InspectCodeSolutionCaches : CltSolutionCaches
  {
    /// <summary>
    /// Holds the configured path as given; a null or empty value means the default cache location
    /// is used.
    /// </summary>
    private readonly FileSystemPath myCachesHomeDirectory;

    public InspectCodeSolutionCaches(Lifetime lifetime, IInspectCodeSettings settings, ILogger logger, ISettingsStore settingsStore,
                                     ISolution solution, IApplicationHost applicationHost, SolutionSettingsStoragePersonal needToBeReady,
                                     SolutionSettingsStorageShared needToBeReady2, DbDriverManager driverManager, PolymorphicMarshallers polymorphicMarshallers, IShellLocks taskHost) : 
      base(lifetime, logger, settingsStore, solution, applicationHost, needToBeReady, needToBeReady2, driverManager, polymorphicMarshallers, taskHost)
    {
      myCachesHomeDirectory = settings.CachesHomeDirectory;

      // Only the log message depends on this check; the value is stored unchanged in both cases.
      if (myCachesHomeDirectory.IsNullOrEmpty())
      {
        logger.Verbose("Default location will be used to store solution caches.");
      }
      else
      {
        logger.Verbose("Custom location will be used to store solution caches. Path: {0}", myCachesHomeDirectory);
      }
    }

    /// <summary>
    /// Returns the stored path as is, including null or empty, so callers receive exactly what the
    /// settings supplied.
    /// </summary>
    protected override FileSystemPath CustomCachesLocation
    {
      get { return myCachesHomeDirectory; }
    }
  }
}
