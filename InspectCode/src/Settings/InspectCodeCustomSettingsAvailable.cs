/*
 * Decides whether the custom settings layer is mounted: it reports available for any data context
 * only when a custom profile path is set and names an existing file. The decision is made once, in
 * the constructor, and is logged when true.
 */
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class InspectCodeCustomSettingsAvailable : IIsAvailable
  {
    private readonly bool myIsAvailable;

    public InspectCodeCustomSettingsAvailable(IInspectCodeSettings settings, IToolLogger logger)
    {
      var customSettingsProfile = settings.CustomSettingsProfile;
      // An empty path, such as FileSystemPath.Empty from InspectCodeSettingsEvolved when no
      // /profile is given, or a missing file, both leave the layer unavailable.
      myIsAvailable = !customSettingsProfile.IsEmpty && customSettingsProfile.ExistsFile;

      if (myIsAvailable)
      {
        logger.Info("Custom settings layer is mounted. Used file {0}", customSettingsProfile);
      }
    }

    public bool IsAvailable(IDataContext context) => myIsAvailable;
  }
}
