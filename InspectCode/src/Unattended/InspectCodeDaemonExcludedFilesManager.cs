using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  /// <summary>
  /// Also skips the files that the --include wildcards leave out or the --exclude wildcards pick.
  /// </summary>
  [SolutionComponent]
  public class InspectCodeDaemonExcludedFilesManager : DaemonExcludedFilesManager
  {
    private readonly InspectCodeSettingsEvolved mySettings;

    public InspectCodeDaemonExcludedFilesManager(InspectCodeSettingsEvolved settings)
    {
      mySettings = settings;
    }

    public override bool IsToSkip(IProjectFile file)
    {
      return base.IsToSkip(file) || !mySettings.IncludeFilter.Matches(file.Location) || mySettings.ExcludeFilter.Matches(file.Location);
    }
  }
}
