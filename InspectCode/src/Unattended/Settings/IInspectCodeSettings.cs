/*
 * Settings contract for an InspectCode run. It covers solution and project selection,
 * solution-wide analysis flags, parallel jobs, output formats and target, caches, diagnostics,
 * minimum severity and toolset, and IsValid reports why a combination is rejected.
 */
using JetBrains.Annotations;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings
{
  public interface IInspectCodeSettings : ICommandLineToolSettings
  {
    [NotNull]
    FileSystemPath SolutionFile { get; }

    [CanBeNull]
    string[] IncludedProjects { get; }

    bool NoSolutionWideAnalysis { get; }
    bool SolutionWideAnalysis { get; }

    int ParallelJobs { get; }

    InspectCodeOutputFormat[] Format { get; }
    bool UseAbsolutePaths { get; }
    [CanBeNull]
    FileSystemPath OutputFile { get; }

    [CanBeNull]
    FileSystemPath CachesHomeDirectory { get; }
    bool Debug { get; }
    bool DumpIssuesTypes { get; }

    Severity MinSeverity { get; }

    [CanBeNull]
    Version2 Toolset { get; }

    bool IsValid(out string errorDescription);
  }

  public enum InspectCodeOutputFormat
  {
    Xml,
    Html,
    Text,
    Sarif,
    Qodana,
    /// <summary>
    /// The lowercase members are aliases that share values with the capitalized ones, and sarifv1
    /// maps to Qodana, not Sarif.
    /// </summary>
    xml = Xml,
    html = Html,
    text = Text,
    sarif = Sarif,
    sarifv1 = Qodana
  }
}
