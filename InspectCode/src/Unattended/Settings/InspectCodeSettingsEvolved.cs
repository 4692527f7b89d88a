/*
 * Exposes the parsed InspectCode settings to the rest of the tool with defaults for missing
 * values, and checks them before a run. The constructor resolves the output file and caches
 * directory against the startup directory, and builds include and exclude path filters rooted at
 * the solution's directory. IsValid applies the run rules in a fixed order and reports the first
 * failure as text. It turns any thrown exception into a failed result carrying the exception's
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Hosting;
using JetBrains.Application.Parts;
using JetBrains.CommandLine.InspectCode.Environment.Settings;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Util;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using NuGet.Frameworks;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings;

[ShellComponent(Instantiation.DemandAnyThreadSafe)]
public class InspectCodeSettingsEvolved : CommandLineToolSettings<InspectCodeSettingsData>, IInspectCodeSettings
{
  /// <summary>
  /// Null when no settings data was parsed; the expression-bodied properties below then yield their
  /// defaults or null.
  /// </summary>
  [CanBeNull] private InspectCodeSettingsData SettingsData => myData;

  [CanBeNull] public string[] IncludedProjects => SettingsData?.IncludedProjects.AsReadOnly().AsArray();

  public bool NoSolutionWideAnalysis => SettingsData?.NoSolutionWideAnalysis ?? false;

  public bool SolutionWideAnalysis => SettingsData?.SolutionWideAnalysis ?? false;

  public int ParallelJobs => SettingsData?.ParallelJobs ?? 0;

  public FileSystemPathFiler IncludeFilter { get; }

  public FileSystemPathFiler ExcludeFilter { get; }

  public TargetFrameworkId TargetFramework { get; }

  /// <summary>
  /// With no data or no formats given, a single Sarif format is assumed, which makes
  /// GetOutputFilesAndFormats use OutputFile unchanged.
  /// </summary>
  public InspectCodeOutputFormat[] Format => SettingsData?.OutputFileFormat ?? [InspectCodeOutputFormat.Sarif];

  public FileSystemPath OutputFile { get; }

  public bool UseAbsolutePaths => SettingsData?.UseAbsolutePaths ?? false;

  protected override string[] GetCustomSettingsProfiles() => SettingsData?.CustomSettingsProfiles;

  public bool DumpIssuesTypes => SettingsData?.DumpIssuesTypes ?? false;

  public Severity MinSeverity => SettingsData?.MinSeverity ?? Severity.WARNING;

  public DaemonProcessKind DaemonProcessKind => SettingsData?.DaemonProcessKind ?? DaemonProcessKind.GLOBAL_WARNINGS;

  /// <summary>
  /// Null or empty text gives null. Any other text goes to Version2.TryParse, whose result is
  /// returned as is.
  /// </summary>
  public Version2 Toolset => SettingsData?.Toolset is { } t && t != "" ? Version2.TryParse(t) : null;

  public InspectCodeSettingsEvolved(
    [NotNull] ILogger logger,
    [NotNull] IProductCommandLine commandLine,
    [NotNull] IProductCommandLineArguments<InspectCodeSettingsData> productCommandLine)
    : base(logger, commandLine, productCommandLine)
  {
    if (SettingsData == null)
    {
      // Without data, both filters get no patterns and an empty base path, and OutputFile and
      // TargetFramework stay null. As in the data branch, the two filters differ only in their
      // final flag.
      IncludeFilter = new FileSystemPathFiler(null, FileSystemPath.Empty, true);
      ExcludeFilter = new FileSystemPathFiler(null, FileSystemPath.Empty, false);
    }
    else
    {
      OutputFile = OptionsUtils.ToAbsolute(myStartupDirectory, SettingsData.OutputFile);
      CachesHomeDirectory = OptionsUtils.ToAbsolute(myStartupDirectory, SettingsData.CachesHomeDirectory);

      // Patterns are relative to the solution file's directory, not the startup directory. A null
      // IncludedFiles or ExcludedFiles list reaches its filter as null.
      var baseDirectory = SolutionFile.Directory;
      IncludeFilter = new FileSystemPathFiler
      (
        SettingsData.IncludedFiles?.Select(pattern => new PathWildcard(pattern)).ToArray(), baseDirectory, true
      );
      ExcludeFilter = new FileSystemPathFiler
      (
        SettingsData.ExcludedFiles?.Select(pattern => new PathWildcard(pattern)).ToArray(), baseDirectory, false
      );

      // A null framework leaves TargetFramework null. The text is not checked here; IsValid checks
      // it through NuGet.
      TargetFramework = SettingsData.TargetFramework is { } tf
        ? TargetFrameworkId.Create(tf, null)
        : null;
    }
  }

  public override bool IsValid(out string errorDescription)
  {
    try
    {
      errorDescription = "";

      if (SettingsData == null)
        return false;

      var solutionFileStr = SettingsData.SolutionFile;
      var solutionFilePath = FileSystemPath.TryParse(solutionFileStr);

      // Dumping issue types needs an output file and forbids a solution file, and it returns
      // before any of the solution checks run.
      if (DumpIssuesTypes)
      {
        if (SettingsData.OutputFile.IsNullOrEmpty())
        {
          errorDescription = "Output file should be specified for issues types dumping";
          return false;
        }

        if (solutionFilePath.IsEmpty)
          return true;

        errorDescription = "Solution file should not be specified for issues types dumping";
        return false;
      }

      if (solutionFilePath.IsEmpty)
      {
        // A missing or unparsable solution string fails here. A null one shows as empty quotes in
        // the message.
        errorDescription = "'" + solutionFileStr + "' is not a valid file name";
        return false;
      }

      var solutionFileAbsolute = myStartupDirectory.Combine(solutionFileStr);
      if (!solutionFileAbsolute.ExistsFile)
      {
        errorDescription = $"Unable to find target solution file in path {solutionFileAbsolute}";
        return false;
      }

      if (SettingsData.TargetFramework is { } targetFramework)
      {
        // ParseFolder reads folder-style names such as net8.0. A null result or an unsupported
        // framework is rejected.
        var framework = NuGetFramework.ParseFolder(targetFramework);
        if (framework == null || framework.IsUnsupported)
        {
          errorDescription = $"Unknown target framework: {targetFramework}";
          return false;
        }
      }

      foreach (var customSettingsProfile in SettingsData.CustomSettingsProfiles ?? Enumerable.Empty<string>())
      {
        var customSettingsProfileFile = myStartupDirectory.Combine(customSettingsProfile);
        if (!customSettingsProfileFile.ExistsFile)
        {
          errorDescription = $"Unable to find custom settings profile in path {customSettingsProfileFile}";
          return false;
        }
      }

      // Any process kind other than the default SOLUTION_ANALYSIS also needs the
      // no-solution-wide-analysis flag.
      if (SettingsData.DaemonProcessKind != DaemonProcessKind.SOLUTION_ANALYSIS &&
          !SettingsData.NoSolutionWideAnalysis)
      {
        // For example, kind GLOBAL_WARNINGS without NoSolutionWideAnalysis fails here, while
        // SOLUTION_ANALYSIS passes whatever the flag.
        errorDescription =
          $"DaemonProcessKind `{SettingsData.DaemonProcessKind}` is allowed only with disabled solution-wide analysis";
        return false;
      }

      foreach (var property in Properties)
      {
        if (property.Key.IsNullOrWhitespace())
        {
          errorDescription = $"Empty property name for value {property.Value}";
          return false;
        }
      }

      return true;
    }
    catch (Exception e)
    {
      // An exception thrown during any check becomes a false result carrying its message.
      errorDescription = e.Message;
      return false;
    }
  }
}
