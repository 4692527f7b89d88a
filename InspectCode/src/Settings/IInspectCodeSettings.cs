/*
 * Declares the read-only view of an InspectCode run's settings that other components consume:
 * resolved paths, analysis switches, MSBuild properties, and a validity check.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  public interface IInspectCodeSettings
  {
    FileSystemPath SolutionFile { get; }
    string[] IncludedProjects { get; }
    bool NoSolutionWideAnalysis { get; }
    FileSystemPath OutputFile { get; }
    FileSystemPath CustomSettingsProfile { get; }
    bool SuppressBuildInSettings { get; }
    [CanBeNull]
    FileSystemPath CachesHomeDirectory { get; }
    bool Debug { get; }
    bool DumpIssuesTypes { get; }
    IDictionary<string, string> Properties { get; }

    /// <summary>
    /// Returns false and puts a readable reason in errorDescription when the settings cannot be
    /// used for a run.
    /// </summary>
    bool IsValid(out string errorDescription);
  }
}
