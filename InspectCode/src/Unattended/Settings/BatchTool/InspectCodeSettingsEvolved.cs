/*
 * Turns the parsed InspectCode settings data into the typed IInspectCodeSettings view the tool
 * reads. The constructor resolves file paths against the startup directory once. Other options are
 * read from myData on each access, with a fallback when there is no data. IsValid checks how the
 * options combine before a run and reports the first problem it finds.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Hosting;
using JetBrains.Application.Settings;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings.BatchTool
{
  [ShellComponent]
  public class InspectCodeSettingsEvolved : CommandLineToolSettings<InspectCodeSettingsData>, IInspectCodeSettings
  {
    public InspectCodeSettingsEvolved(ICommandLine commandLine, IProductCommandLineArguments<InspectCodeSettingsData> productCommandLine)
      : base(commandLine, productCommandLine)
    {
      // With no data, the three path properties keep their default values and every other property
      // returns its fallback.
      if (myData == null)
        return;

      OutputFile = OptionsUtils.ToAbsolute(myStartupDirectory, myData.OutputFile);
      SolutionFile = OptionsUtils.ToAbsolute(myStartupDirectory, myData.SolutionFile);
      CachesHomeDirectory = OptionsUtils.ToAbsolute(myStartupDirectory, myData.CachesHomeDirectory);
    }

    public FileSystemPath SolutionFile { get; }

    /// <summary>
    /// Returns null when there is no data.
    /// </summary>
    public string[] IncludedProjects => myData?.IncludedProjects.AsReadOnly().AsArray();

    public bool NoSolutionWideAnalysis => myData?.NoSolutionWideAnalysis ?? false;

    public bool SolutionWideAnalysis => myData?.SolutionWideAnalysis ?? false;

    /// <summary>
    /// A value of 0 is both the fallback and the option's default. The option describes it as "as
    /// many jobs as possible".
    /// </summary>
    public int ParallelJobs => myData?.ParallelJobs ?? 0;
    
    public InspectCodeOutputFormat Format => myData?.OutputFileFormat ?? InspectCodeOutputFormat.Xml;

    public FileSystemPath OutputFile { get; }

    public bool UseAbsolutePaths => myData?.UseAbsolutePaths ?? false;

    protected override string GetCustomSettingsProfile() => myData?.CustomSettingsProfile;

    public FileSystemPath CachesHomeDirectory { get; }

    public bool Debug => myData?.Debug ?? false;

    public bool DumpIssuesTypes => myData?.DumpIssuesTypes ?? false;

    /// <summary>
    /// INVALID_SEVERITY is only the fallback for missing data. The data class itself defaults to
    /// WARNING.
    /// </summary>
    public Severity MinSeverity => myData?.MinSeverity ?? Severity.INVALID_SEVERITY;

    /// <summary>
    /// A missing or empty toolset string gives null without any parsing. Any other string goes to
    /// Version2.TryParse, and its result is returned.
    /// </summary>
    public Version2 Toolset => myData?.Toolset is { } t && t != "" ? Version2.TryParse(t) : null;

    public bool IsValid(out string errorDescription)
    {
      try
      {
        // Set at the start so that a missing-data failure and every success return an empty
        // message rather than an unassigned one.
        errorDescription = "";
        if (myData == null)
          return false;

        var solutionFileString = myData.SolutionFile;
        var solutionAbsolutePath =
          FileSystemPath.TryParse(solutionFileString, FileSystemPathInternStrategy.INTERN);

        // Dump mode reverses the usual rule: it needs an output file and forbids a solution. For
        // example, -it -o=types.xml passes, but adding a .sln file makes it fail.
        if (DumpIssuesTypes)
        {
          if (myData.OutputFile.IsNullOrEmpty())
          {
            errorDescription = "Output file should be specified for issues types dumping";
            return false;
          }

          if (solutionAbsolutePath.IsEmpty)
            return true;

          errorDescription = "Solution file should not be specified for issues types dumping";
          return false;
        }

        // Outside dump mode, an empty parse result fails and quotes the raw string that was given.
        if (solutionAbsolutePath.IsEmpty)
        {
          errorDescription = "'" + solutionFileString + "' is not a valid file name";
          return false;
        }

        // Existence is checked on the path combined with the startup directory, so a relative name
        // such as Foo.sln is looked up where the tool was launched.
        var fullSolutionPath = myStartupDirectory.Combine(solutionFileString);
        if (!fullSolutionPath.ExistsFile)
        {
          errorDescription = $"Can't find target solution file on path {fullSolutionPath}";
          return false;
        }

        if (!myData.CustomSettingsProfile.IsEmpty())
        {
          var settingsPath = myStartupDirectory.Combine(myData.CustomSettingsProfile);
          if (!settingsPath.ExistsFile)
          {
            errorDescription = $"Can't find custom settings profile on path {settingsPath}";
            return false;
          }
        }

        // Properties come from the base class. Any key that is null, empty or only whitespace
        // fails validation, and the message shows its value.
        foreach (var property in Properties)
        {
          if (property.Key.IsNullOrWhitespace())
          {
            errorDescription = "Empty property name for value " + property.Value;
            return false;
          }
        }

        return true;
      }
      catch (Exception e)
      {
        // An exception from parsing or from the file checks becomes a validation failure carrying
        // its message, so IsValid itself does not throw.
        errorDescription = e.Message;
        return false;
      }
    }
  }
}
