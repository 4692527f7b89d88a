/*
 * Holds the raw option values for one InspectCode run. Option attributes feed the command-line
 * parser, and Xml attributes describe the same data for XML serialization. XmlIgnore keeps the
 * help and version flags out of serialized configurations. SolutionFile has no Option attribute
 * and is set from the positional argument. The constructor seeds the array options with empty
 * arrays, so they are non-null until something else assigns them.
 */
using System.Xml.Serialization;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.Common.Options;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [XmlType("InspectCodeOptions")]
  public class InspectCodeSettingsData : ICodeSettingsDataWithExtensions
  {
    /// <summary>
    /// There is no Option attribute here: InspectCodeCommandLineArguments assigns this from the
    /// single non-keyed parameter.
    /// </summary>
    [XmlElement("SolutionFile")]
    public string SolutionFile { get; set; }

    /// <summary>
    /// When this is left empty, InspectCodeSettingsEvolved writes the report to a newly created
    /// temporary file.
    /// </summary>
    [Option(Key = "output", ShortKey = "o", Description = "Write inspections report to specified file")]
    [XmlElement("OutputFile")]
    public string OutputFile { get; set; }

    [XmlElement("NoSolutionWideAnalysis")]
    [Option(Key= "no-swea", Description = "Disable solution-wide analysis", DefaultValue = false)]
    public bool NoSolutionWideAnalysis { get; set; }

    /// <summary>
    /// These are wildcards matched against project names; the array is empty unless the option is
    /// given.
    /// </summary>
    [XmlArrayItem("IncludedProjects")]
    [Option(Key = "project", Description = "Analyze only projects selected by provided wildcards (default: analyze all solution)")]
    [XmlArray]
    public string[] IncludedProjects { get; set; }

    [XmlElement("CustomSettingsProfile")]
    [Option(Key = "profile", ShortKey = "p", Description = "Path to the file to use custom settings from (default: Use R#'s solution shared settings if exists)")]
    public string CustomSettingsProfile { get; set; }

    /// <summary>
    /// InspectCodeSettingsEvolved exposes this value through the interface property
    /// SuppressBuildInSettings.
    /// </summary>
    [XmlElement("SuppressBuildInSettings")]
    [Option(Key = "no-buildin-settings", Description = "Supress solution shared settings profile usage", DefaultValue = false)]
    public bool SupressBuildInSettings { get; set; }

    [Option(Key = "caches-home", Description = "Path to the directory where produced cashes will be stored")]
    [XmlElement("CachesHomeDirectory")]
    public string CachesHomeDirectory { get; set; }

    [XmlElement("Debug")]
    [Option(Key = "debug", ShortKey = "d", Description = "Show debugging messages", DefaultValue = false)]
    public bool Debug { get; set; }

    [Option(Key = "help", ShortKey = "h", Description = "Show help and exit")]
    [XmlIgnore]
    public bool ShowHelp { get; set; }

    [XmlIgnore]
    [Option(Key = "version", ShortKey = "v", Description = "Show tool version and exit")]
    public bool ShowVersion { get; set; }

    [XmlArray]
    [Option(Key = "eXtensions", ShortKey = "x", Description = "Install and use specified extensions")]
    [XmlArrayItem("Extensions")]
    public string[] Extensions { get; set; }

    /// <summary>
    /// Each entry is a name=value pair. InspectCodeSettingsEvolved splits it at the first '=' and
    /// treats a missing '=' as an empty value.
    /// </summary>
    [XmlArrayItem("Properties")]
    [XmlArray]
    [Option(Key = "properties", Description = "MSBuild properties")]
    public string[] Properties { get; set; }

    /// <summary>
    /// When this is set, InspectCodeCommandLineArguments and IsValid both require that no solution
    /// file is given.
    /// </summary>
    [XmlElement("DumpIssuesTypes")]
    [Option(Key = "dumpIssuesTypes", ShortKey = "it", Description = "Dump issues types", DefaultValue = false)]
    public bool DumpIssuesTypes { get; set; }

    public InspectCodeSettingsData()
    {
      IncludedProjects = EmptyArray<string>.Instance;
      Extensions = EmptyArray<string>.Instance;
      Properties = EmptyArray<string>.Instance;
    }
  }
}
