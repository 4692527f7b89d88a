/*
 * Holds the code-inspection run's settings, with each property bound to an XML element or array
 * for serialization and, where it carries an Option attribute, to a command-line key. Property
 * initializers give the same defaults that the Option attributes declare for output format,
 * minimum severity and daemon kind. The singular CustomSettingsProfile is a write-only alias that
 * feeds the CustomSettingsProfiles array.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;

namespace JetBrains.CommandLine.InspectCode.Environment.Settings
{
    [XmlType("InspectCodeOptions")]
    public class InspectCodeSettingsData : SettingsData
    {
        [XmlElement]
        [Option(Key = "output", ShortKey = "o", Description = "Write inspections report to specified file")]
        public string? OutputFile { get; set; }

        /// <summary>
        /// Int32Converter turns the option's text into an int. Per the description, 0 leaves the
        /// degree of parallelism unlimited.
        /// </summary>
        [XmlElement]
        [TypeConverter(typeof(Int32Converter))]
        [Option(Key = "jobs", ShortKey = "j",
            Description = "Run up to N jobs in parallel. 0 means as many as possible", DefaultValue = 0)]
        public int ParallelJobs { get; set; }

        [XmlElement]
        [Option(Key = "absolute-paths", ShortKey = "a",
            Description = "Use absolute paths in inspections report", DefaultValue = false)]
        public bool UseAbsolutePaths { get; set; }

        /// <summary>
        /// This flag and SolutionWideAnalysis are independent booleans that both default to false.
        /// When neither is set, solution-wide analysis is not forced either way.
        /// </summary>
        [XmlElement]
        [Option(Key = "no-swea", Description = "Force disable solution-wide analysis", DefaultValue = false)]
        public bool NoSolutionWideAnalysis { get; set; }

        [XmlElement]
        [Option(Key = "swea", Description = "Force enable solution-wide analysis", DefaultValue = false)]
        public bool SolutionWideAnalysis { get; set; }

        [XmlArray]
        [XmlArrayItem("IncludedFiles")]
        [Option(Key = "include",
            Description = "Analyze only files selected by provided wildcards (default: analyze all files in solution)")]
        public string[]? IncludedFiles { get; set; }

        [XmlArray]
        [XmlArrayItem("ExcludedFiles")]
        [Option(Key = "exclude",
            Description =
                "Exclude files selected by provided wildcards from analysis (default: analyze all files in solution)")]
        public string[]? ExcludedFiles { get; set; }

        [XmlElement]
        [Option(Key = "target-framework", ShortKey = "tf", Description =
            "Analyse for a specific framework. Examples: net7.0, net462 (default: all frameworks)", DefaultValue = null)]
        public string? TargetFramework { get; set; }

        [XmlElement]
        [Option(Key = "dumpIssuesTypes", ShortKey = "it", Description = "Dump issues types", DefaultValue = false)]
        public bool DumpIssuesTypes { get; set; }

        /// <summary>
        /// The getter returns null, so XmlSerializer writes no element for it, while reading one
        /// still works. The setter replaces the whole array, so "a.DotSettings" yields
        /// CustomSettingsProfiles == ["a.DotSettings"], and a null value yields a one-element array
        /// holding null.
        /// </summary>
        [CanBeNull]
        [XmlElement("CustomSettingsProfile")]
        public string? CustomSettingsProfile { get => null; set => CustomSettingsProfiles = new[] { value }; }

        /// <summary>
        /// Two Option attributes map both "settings"/"s" and "profile"/"p" to this array. Only the
        /// first carries a description. The initializer keeps the array non-null when neither key
        /// is given.
        /// </summary>
        [XmlArray]
        [XmlArrayItem("CustomSettingsProfile")]
        [Option(Key = "settings", ShortKey = "s",
            Description = "Path to the file to use custom settings from (default: Use R#'s solution shared settings if exists)")]
        [Option(Key = "profile", ShortKey = "p")]
        public string[] CustomSettingsProfiles { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The initializer and DefaultValue both default to a single Sarif report. CanBeNull still
        /// allows a caller or the serializer to assign null.
        /// </summary>
        [XmlArray("OutputFileFormats"), XmlArrayItem("OutputFileFormat")]
        [Option(Key = "format", ShortKey = "f", Description =
            "Write inspections report in specified format [Xml, Html, Text, Sarif]", DefaultValue = new[] { InspectCodeOutputFormat.Sarif })]
        [CanBeNull]
        public InspectCodeOutputFormat[] OutputFileFormat { get; set; } = { InspectCodeOutputFormat.Sarif };

        [XmlArray]
        [XmlArrayItem("IncludedProjects")]
        [Option(Key = "project",
            Description = "Analyze only projects selected by provided wildcards (default: analyze all projects in solution)")]
        public string[] IncludedProjects { get; set; } = Array.Empty<string>();

        /// <summary>
        /// EnumConverter parses the severity name given on the command line into a Severity value,
        /// with WARNING as the default.
        /// </summary>
        [XmlElement]
        [TypeConverter(typeof(EnumConverter))]
        [Option(Key = "severity", ShortKey = "e", Description =
            "Minimal severity level to report [INFO, HINT, SUGGESTION, WARNING, ERROR]", DefaultValue = Severity.WARNING)]
        public Severity MinSeverity { get; set; } = Severity.WARNING;

        /// <summary>
        /// Browsable(false) keeps this property out of property-browser listings, but it remains
        /// settable through the "daemon" key and XML.
        /// </summary>
        [XmlElement]
        [TypeConverter(typeof(EnumConverter))]
        [Browsable(false)]
        [Option(Key = "daemon", Description = "DaemonProcessKind [VISIBLE_DOCUMENT, SOLUTION_ANALYSIS, OTHER]", DefaultValue = DaemonProcessKind.SOLUTION_ANALYSIS)]
        public DaemonProcessKind DaemonProcessKind { get; set; } = DaemonProcessKind.SOLUTION_ANALYSIS;
    }
}
