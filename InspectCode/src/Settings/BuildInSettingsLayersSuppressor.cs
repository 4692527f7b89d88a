/*
 * When the SuppressBuildInSettings option is set, each Bind call logs the fact and adds a
 * disk-operation suppression to the given file settings storage behavior for the lifetime passed
 * in. When the option is off, Bind changes nothing. QueryEditFile returns true for every path.
 */
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.Application;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  public class BuildInSettingsLayersSuppressor : IFileSettingsStorageBehaviorProvider
  {
    private readonly IInspectCodeSettings mySettings;
    private readonly IToolLogger myToolLogger;

    public BuildInSettingsLayersSuppressor(IInspectCodeSettings settings, IToolLogger toolLogger)
    {
      mySettings = settings;
      myToolLogger = toolLogger;
    }

    public void Bind(Lifetime lifetime, IFileSettingsStorageBehavior behavior)
    {
      if (mySettings.SuppressBuildInSettings)
      {
        myToolLogger.Info("Build-in ReSharper settings layers are suppressed.");
        // A fresh object serves as the suppression token, and the lifetime passed to Add bounds
        // how long the entry stays.
        behavior.DiskOperationSuppression.Add(lifetime, new object());
      }
    }

    public bool QueryEditFile(FileSystemPath path)
    {
      return true;
    }
  }

}
