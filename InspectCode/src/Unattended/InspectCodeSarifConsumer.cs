/*
 * Issues are collected in a list as they arrive, and the whole SARIF log is built and written only
 * in Dispose, so every Consume call has to come before Dispose. Dispose sorts the issues and
 * builds one rule per issue type with CreateRule and one result per issue with CreateResult, and
 * both map severity through LevelOf. When an AnalysisResult is given and absolute paths are off,
 * result locations are relative and resolve against a shared base named SRCROOT. The stream is
 * always flushed, but it is closed only when the consumer owns it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Components;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Feature.Services.Explanatory;
using JetBrains.Util;
using Microsoft.CodeAnalysis.Sarif;
using Newtonsoft.Json;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  /// <summary>
  /// Writes a SARIF 2.1.0 log on Dispose: the tool with its rules, the issue types, and one result
  /// for each consumed issue. The Qodana format is the same log with fingerprints that baselines
  /// match results by.
  /// </summary>
  public class InspectCodeSarifConsumer : IInspectCodeConsumer
  {
    /// <summary>
    /// What a report of found issues adds to the catalogue: where relative paths start from, and
    /// the file it is written to.
    /// </summary>
    public sealed class AnalysisResult
    {
      public AnalysisResult(FileSystemPath startupDirectory, FileSystemPath outputFile)
      {
        StartupDirectory = startupDirectory;
        OutputFile = outputFile;
      }

      public FileSystemPath StartupDirectory { get; }
      public FileSystemPath OutputFile { get; }
    }

    /// <summary>
    /// This base ID is shared by two places: relative result locations name it, and
    /// OriginalUriBaseIds maps it to the startup directory.
    /// </summary>
    private const string SourceRoot = "SRCROOT";
    private readonly InspectCodeOutputFormat myFormat;
    private readonly Stream myStream;
    private readonly ILogger myLogger;
    private readonly IProductInfo myProductInfo;
    private readonly IImmutableEnumerable<ICodeInspectionWikiDataProvider> myWikiDataProviders;
    private readonly AnalysisResult myAnalysisResult;
    private readonly bool myIncludeAbsolutePaths;
    private readonly IEnumerable<IssueType> myIssueTypes;
    /// <summary>
    /// When false, the caller still holds the stream after Dispose and must close it; Dispose only
    /// writes and flushes.
    /// </summary>
    private readonly bool myOwnsStream;
    private readonly List<IIssue> myIssues = new List<IIssue>();

    public InspectCodeSarifConsumer(InspectCodeOutputFormat format, Stream stream, ILogger logger, IProductInfo productInfo,
                                    HighlightingSettingsManager highlightingSettingsManager,
                                    ApplicationPackagesLocallyInstalled applicationPackagesLocallyInstalled,
                                    IImmutableEnumerable<ICodeInspectionWikiDataProvider> wikiDataProviders,
                                    [CanBeNull] AnalysisResult analysisResult, bool includeAbsolutePaths,
                                    IEnumerable<IssueType> issueTypes, bool ownsStream = false)
    {
      myFormat = format;
      myStream = stream;
      myLogger = logger;
      myProductInfo = productInfo;
      myWikiDataProviders = wikiDataProviders;
      myAnalysisResult = analysisResult;
      myIncludeAbsolutePaths = includeAbsolutePaths;
      myIssueTypes = issueTypes;
      myOwnsStream = ownsStream;
    }

    public void Consume(IIssue issue)
    {
      // List<T> is not thread-safe on its own, so adds are serialized under the list's own lock.
      lock (myIssues)
        myIssues.Add(issue);
    }

    public void Dispose()
    {
      // A catalogue lists every issue type; a report lists the types of the issues it has.
      var issues = myIssues.OrderBy(i => i.File.ToProjectFile().Location.FullPath, StringComparer.Ordinal)
        .ThenBy(i => i.Range.StartOffset).ThenBy(i => i.IssueType.Id, StringComparer.Ordinal).ToList();
      var ruleTypes = myAnalysisResult == null ? myIssueTypes : issues.Select(i => i.IssueType).Distinct();
      // Rules are sorted by ordinal ID and results follow the sorted issue order. OrderBy is
      // stable, so exact ties keep their arrival order.
      var run = new Run
      {
        Tool = new Tool
        {
          Driver = new ToolComponent
          {
            Name = myProductInfo.ProductTechnicalName,
            FullName = myProductInfo.ProductPresentableName,
            Version = myProductInfo.VersionMarketingString,
            Rules = ruleTypes.OrderBy(t => t.Id, StringComparer.Ordinal).Select(CreateRule).ToList()
          }
        },
        Results = issues.Select(CreateResult).ToList()
      };
      // The base is published under the same condition CreateResult uses for relative URIs.
      // Trimming and re-adding the slash leaves exactly one, so "/src/app" and "/src/app/" both
      // become "/src/app/", and relative URIs then resolve inside the directory instead of
      // replacing its last segment.
      if (myAnalysisResult != null && !myIncludeAbsolutePaths)
        run.OriginalUriBaseIds = new Dictionary<string, ArtifactLocation>
          { [SourceRoot] = new ArtifactLocation { Uri = new Uri(myAnalysisResult.StartupDirectory.FullPath.TrimEnd('/') + "/") } };
      if (myFormat == InspectCodeOutputFormat.Qodana)
        run.AutomationDetails = new RunAutomationDetails { Id = myProductInfo.ProductTechnicalName + "/" };

      var log = new SarifLog { Version = SarifVersion.Current, SchemaUri = new Uri(SarifUtilities.SarifSchemaUri), Runs = new[] { run } };
      // UTF8Encoding(false) writes no byte-order mark at the start of the JSON.
      var bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(log, Formatting.Indented));
      myStream.Write(bytes, 0, bytes.Length);
      myStream.Flush();
      if (myOwnsStream)
        myStream.Dispose();
      // Only reports log this, because a catalogue has no AnalysisResult and so no output file to
      // name.
      if (myAnalysisResult != null)
        myLogger.Info("Inspection report was written to {0}", myAnalysisResult.OutputFile);
    }

    private ReportingDescriptor CreateRule(IssueType type)
    {
      var rule = new ReportingDescriptor
      {
        Id = type.Id,
        ShortDescription = new MultiformatMessageString { Text = type.Description },
        DefaultConfiguration = new ReportingConfiguration { Level = LevelOf(type.Severity) }
      };
      // Every provider is asked for a URL. A later match overwrites an earlier one, so the last
      // provider wins, and a URL that is not a valid absolute URI makes the Uri constructor throw.
      foreach (var provider in myWikiDataProviders)
        if (provider.TryGetValue(type.Id, out var url))
          rule.HelpUri = new Uri(url);
      rule.SetProperty("category", type.Category);
      return rule;
    }

    private Result CreateResult(IIssue issue)
    {
      var path = issue.File.ToProjectFile().Location;
      // An absolute URI is used when absolute paths are requested or there is no startup directory
      // to be relative to; otherwise the path is relative and tagged with SRCROOT.
      var location = myIncludeAbsolutePaths || myAnalysisResult == null
        ? new ArtifactLocation { Uri = new Uri(path.FullPath) }
        : new ArtifactLocation { Uri = new Uri(path.MakeRelativeTo(myAnalysisResult.StartupDirectory), UriKind.Relative), UriBaseId = SourceRoot };
      var result = new Result
      {
        RuleId = issue.IssueType.Id,
        Level = LevelOf(issue.GetSeverity()),
        Message = new Message { Text = issue.Message },
        Locations = new[]
        {
          new Location
          {
            PhysicalLocation = new PhysicalLocation
            {
              ArtifactLocation = location,
              Region = new Region
              {
                StartLine = issue.Line, StartColumn = issue.Column,
                CharOffset = issue.Range.StartOffset, CharLength = issue.Range.EndOffset - issue.Range.StartOffset
              }
            }
          }
        }
      };
      if (myFormat == InspectCodeOutputFormat.Qodana)
      {
        // The hash covers the type ID, the location URI and the message, joined by '|', but not
        // the line or offset. It therefore stays the same when an issue moves within its file, and
        // it changes when the message changes or when relative paths are switched to absolute
        // ones.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{issue.IssueType.Id}|{location.Uri}|{issue.Message}"));
        result.PartialFingerprints = new Dictionary<string, string> { ["equalIndicator/v1"] = Convert.ToHexString(hash).ToLowerInvariant() };
      }

      return result;
    }

    /// <summary>
    /// Only ERROR and WARNING have their own levels; every other severity becomes Note.
    /// </summary>
    private static FailureLevel LevelOf(Severity severity) => severity switch
    {
      Severity.ERROR => FailureLevel.Error,
      Severity.WARNING => FailureLevel.Warning,
      _ => FailureLevel.Note
    };
  }
}
