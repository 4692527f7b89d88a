/*
 * Decides once, at construction, whether the custom settings profile layer can be used, and
 * answers every availability query with that fixed result.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings
{
  [ShellComponent]
  public class InspectCodeCustomSettingsAvailable : IIsAvailable
  {
    private readonly bool myIsAvailable;

    public InspectCodeCustomSettingsAvailable(IInspectCodeSettings settings, ILogger logger)
    {
      var profilePath = settings.CustomSettingsProfile;
      // The profile must be a non-empty path to an existing file. An empty path or a missing file
      // makes the layer unavailable for the whole run, even if the file appears later.
      myIsAvailable = !profilePath.IsEmpty && 
                      profilePath.ExistsFile;

      if (myIsAvailable)
        logger.Info("Custom settings layer is mounted. Used file {0}", profilePath);
    }

    public bool IsAvailable(IDataContext context)
    {
      return myIsAvailable;
    }
  }
}
