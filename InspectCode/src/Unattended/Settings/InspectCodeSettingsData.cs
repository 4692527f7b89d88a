/*
 * Holds the InspectCode options in one object that both command-line parsing and XML serialization
 * fill. Each property pairs an XML element name with an Option attribute that gives its keys,
 * description and default. The constructor sets defaults, so a fresh instance already has empty
 * arrays, XML format, WARNING severity and zero jobs. InspectCodeSettingsEvolved reads this object
 * and resolves its path strings.
 */
using System.ComponentModel;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings
{
  /// <summary>
  /// The XML type name used is InspectCodeOptions, not the class name.
  /// </summary>
  [System.Xml.Serialization.XmlType("InspectCodeOptions")]
  public class InspectCodeSettingsData : SettingsData, ICodeSettingsDataWithExtensions
  {
    /// <summary>
    ///   Custom settings profile path
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(CustomSettingsProfile))]
    [Option(Key = "profile", ShortKey = "p",
        Description =
            "Path to the file to use custom settings from (default: Use R#'s solution shared settings if exists)")]
    public string CustomSettingsProfile { get; set; }

    /// <summary>
    ///   Inspections report file
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(OutputFile))]
    [Option(Key = "output", ShortKey = "o",
        Description = "Write inspections report to specified file")]
    public string OutputFile { get; set; }

    /// <summary>
    ///   Write inspections report in specified format
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(OutputFileFormat))]
    [Option(Key = "format", ShortKey = "f",
        Description = "Write inspections report in specified format [Xml, Html, Text]",
        DefaultValue = InspectCodeOutputFormat.Xml)]
    public InspectCodeOutputFormat OutputFileFormat { get; set; }

    /// <summary>
    ///   Number of jobs to run inspections
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(ParallelJobs))]
    [TypeConverter(typeof(Int32Converter))]
    [Option(Key = "jobs", ShortKey = "j",
        Description = "Run up to N jobs in parallel. 0 means as many as possible",
        DefaultValue = 0)]
    public int ParallelJobs { get; set; }

    /// <summary>
    ///   Use output file with absolute file path names
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(UseAbsolutePaths))]
    [Option(Key = "absolute-paths", ShortKey = "a",
        Description = "Use absolute paths in inspections report", DefaultValue = false)]
    public bool UseAbsolutePaths { get; set; }

    /// <summary>
    ///   Disable solution-wide analysis
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(NoSolutionWideAnalysis))]
    [Option(Key = "no-swea",
        Description = "Force disable solution-wide analysis", DefaultValue = false)]
    public bool NoSolutionWideAnalysis { get; set; }

    /// <summary>
    ///   Enable solution-wide analysis
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(SolutionWideAnalysis))]
    [Option(Key = "swea",
        Description = "Force enable solution-wide analysis", DefaultValue = false)]
    public bool SolutionWideAnalysis { get; set; }

    /// <summary>
    ///   Analyze only selected projects. Can use wildcards (* and ?)
    /// </summary>
    [System.Xml.Serialization.XmlArray]
    [System.Xml.Serialization.XmlArrayItem("IncludedProjects")]
    [Option(Key = "project",
        Description =
            "Analyze only projects selected by provided wildcards (default: analyze all projects in solution)")]
    public string[] IncludedProjects { get; set; }

    /// <summary>
    /// With this flag set, validation requires an output file and rejects a solution file, and the
    /// argument parser accepts a run with no solution.
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(DumpIssuesTypes))]
    [Option(Key = "dumpIssuesTypes", ShortKey = "it", Description = "Dump issues types",
        DefaultValue = false)]
    public bool DumpIssuesTypes { get; set; }


    /// <summary>
    ///   Minimal inspection severity
    /// </summary>
    [System.Xml.Serialization.XmlElement(nameof(MinSeverity))]
    [TypeConverter(typeof(EnumConverter))]
    [Option(Key = "severity", ShortKey = "s",
        Description = "Minimal severity level to report [INFO, HINT, SUGGESTION, WARNING, ERROR]",
        DefaultValue = Severity.WARNING)]
    public Severity MinSeverity { get; set; }

    /// <summary>
    /// The array properties, including the inherited Extensions, Properties and target lists, start
    /// out empty rather than null, so a freshly built instance has no null arrays.
    /// </summary>
    public InspectCodeSettingsData()
    {
      IncludedProjects = EmptyArray<string>.Instance;
      Extensions = EmptyArray<string>.Instance;
      Properties = EmptyArray<string>.Instance;
      TargetsForItems = EmptyArray<string>.Instance;
      TargetsForReferences = EmptyArray<string>.Instance;

      // These scalar values match the Option defaults above. An instance built without the parser
      // therefore starts with the same values as the parser's defaults.
      OutputFileFormat = InspectCodeOutputFormat.Xml;
      MinSeverity = Severity.WARNING;
      ParallelJobs = 0;
    }

    /// <summary>
    /// The explicit interface implementation returns the inherited Extensions array.
    /// </summary>
    string[] ICodeSettingsDataWithExtensions.Extensions
    {
      get => Extensions;
    }
  }
}
