/*
 * Turns the raw parsed options into the IInspectCodeSettings view used by the rest of the tool.
 * The constructor resolves the output, solution and caches paths against the command line's
 * startup directory, and it parses MSBuild properties into a dictionary once.
 * CustomSettingsProfile is instead resolved on every read, against the process's current
 * directory. IsValid checks the raw values again and returns false with a message on the first
 * problem. It also turns any thrown exception into its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.Common.Options;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class InspectCodeSettingsEvolved : IInspectCodeSettings
  {
    private readonly InspectCodeSettingsData myData;
    private readonly FileSystemPath myOutputFile;
    [CanBeNull] private readonly FileSystemPath myCachesHomeDirectory;
    private readonly IDictionary<string, string> myProperties;
    private readonly FileSystemPath mySolutionFile;

    public InspectCodeSettingsEvolved(
      ICommandLine commandLine,
      IProductCommandLineArguments<InspectCodeSettingsData> settingsData)
    {
      var startupDir = commandLine.StartupDirectory;
      myData = settingsData.SettingsRaw;
      // With no /output given, Path.GetTempFileName creates a new empty temporary file, and its
      // path is used, so a report path is set even without the option.
      myOutputFile = OptionsUtils.ToAbsolute(startupDir, myData.OutputFile.IsEmpty() ? Path.GetTempFileName() : myData.OutputFile);
      mySolutionFile = OptionsUtils.ToAbsolute(startupDir, myData.SolutionFile);
      myCachesHomeDirectory = OptionsUtils.ToAbsolute(startupDir, myData.CachesHomeDirectory);
      // Each entry splits at the first '=' only: 'Configuration=Release' gives key Configuration
      // and value Release, 'A=b=c' gives A and 'b=c', and 'Flag' gives Flag and an empty value.
      // Duplicate keys make ToDictionary throw, which fails construction.
      myProperties = myData.Properties.Select(x => x.Split(new[] { '=' }, 2)).ToDictionary(x => x[0], x => x.Length > 1 ? x[1] : "");
    }

    public FileSystemPath SolutionFile => mySolutionFile;
    public string[] IncludedProjects => myData.IncludedProjects.AsReadOnly().AsArray();
    public bool NoSolutionWideAnalysis => myData.NoSolutionWideAnalysis;
    public FileSystemPath OutputFile => myOutputFile;

    public FileSystemPath CustomSettingsProfile
    {
      get
      {
        var profile = myData.CustomSettingsProfile;

        // No profile yields FileSystemPath.Empty, which InspectCodeCustomSettingsAvailable treats
        // as unavailable.
        if (profile.IsNullOrEmpty())
          return FileSystemPath.Empty;

        FileSystemPath resultPath = FileSystemPath.Parse(profile);

        if (resultPath.IsAbsolute)
          return resultPath;

        // Relative profile paths are combined with the current directory at read time, not with
        // the startup directory used in the constructor.
        return FileSystemPath.Parse(Directory.GetCurrentDirectory()).Combine(resultPath);
      }
    }
    public bool SuppressBuildInSettings => myData.SupressBuildInSettings;
    public FileSystemPath CachesHomeDirectory => myCachesHomeDirectory;
    public bool Debug => myData.Debug;
    public bool DumpIssuesTypes => myData.DumpIssuesTypes;
    public IDictionary<string, string> Properties => myProperties;

    public bool IsValid(out string errorDescription)
    {
      try
      {
        errorDescription = "";
        var solutionPath = myData.SolutionFile;
        var solutionPathParsed = FileSystemPath.TryParse(solutionPath);

        // DumpIssuesType mode will work only if SolutionFile is empty
        if (DumpIssuesTypes)
        {
          if (solutionPathParsed.IsEmpty)
            return true;

          errorDescription = "Solution file should not be specified for issues types dumping";
          return false;
        }

        // An empty TryParse result means the raw string is missing or not a usable path. A null
        // solution string formats as '' in the message.
        if (solutionPathParsed.IsEmpty)
        {
          errorDescription = string.Format("'{0}' is not a valid file name", solutionPath);
          return false;
        }

        // Existence is checked on the raw solution string combined with the current directory,
        // separately from the SolutionFile property built in the constructor.
        FileSystemPath resultPath = FileSystemPath.Parse(Directory.GetCurrentDirectory()).Combine(solutionPath);
        if (!resultPath.ExistsFile)
        {
          errorDescription = string.Format("Can't find target solution file on path {0}", resultPath);
          return false;
        }

        // A profile is optional, but when one is given it must name an existing file, resolved the
        // same way as the solution.
        if (!myData.CustomSettingsProfile.IsEmpty())
        {
          FileSystemPath profilePath = FileSystemPath.Parse(Directory.GetCurrentDirectory()).Combine(myData.CustomSettingsProfile);

          if (!profilePath.ExistsFile)
          {
            errorDescription = string.Format("Can't find custom settings profile on path {0}", profilePath);
            return false;
          }
        }

        foreach (var prop in myProperties)
        {
          // An entry such as '=value' or ' =value' produces a blank key. It is rejected here, and
          // the message reports its value.
          if (prop.Key.IsNullOrWhitespace())
          {
            errorDescription = string.Format("Empty property name for value {0}", prop.Value);
            return false;
          }
        }

        return true;
      }
      catch (Exception ex)
      {
        errorDescription = ex.Message;
        return false;
      }
    }
  }
}
