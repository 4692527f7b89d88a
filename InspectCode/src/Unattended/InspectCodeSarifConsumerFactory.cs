/*
 * Builds the report writer for the SARIF and Qodana output formats. The solution's component
 * container supplies the services through the constructor. They are kept in read-only fields and
 * passed unchanged into each InspectCodeSarifConsumer that CreateConsumer makes. CreateConsumer
 * gives null for any other format or when no output file is named. Otherwise it opens the output
 * file itself and hands the stream to the consumer.
 */
using System.Collections.Generic;
using System.IO;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Components;
using JetBrains.Application.Hosting;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Feature.Services.Explanatory;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  /// <summary>
  /// Solution component that builds the consumers of the SARIF formats, Sarif and Qodana.
  /// </summary>
  [SolutionComponent]
  public class InspectCodeSarifConsumerFactory : IInspectCodeConsumerFactory
  {
    private readonly ICommandLine myCommandLine;
    private readonly ILogger myLogger;
    private readonly IProductInfo myProductInfo;
    private readonly HighlightingSettingsManager myHighlightingSettingsManager;
    private readonly ApplicationPackagesLocallyInstalled myApplicationPackagesLocallyInstalled;
    private readonly IImmutableEnumerable<ICodeInspectionWikiDataProvider> myWikiDataProviders;
    private readonly IssueTypesManager myIssueTypesManager;

    public InspectCodeSarifConsumerFactory(ICommandLine commandLine, ILogger logger, IProductInfo productInfo,
                                           HighlightingSettingsManager highlightingSettingsManager,
                                           ApplicationPackagesLocallyInstalled applicationPackagesLocallyInstalled,
                                           IImmutableEnumerable<ICodeInspectionWikiDataProvider> wikiDataProviders,
                                           IssueTypesManager issueTypesManager)
    {
      myCommandLine = commandLine;
      myLogger = logger;
      myProductInfo = productInfo;
      myHighlightingSettingsManager = highlightingSettingsManager;
      myApplicationPackagesLocallyInstalled = applicationPackagesLocallyInstalled;
      myWikiDataProviders = wikiDataProviders;
      myIssueTypesManager = issueTypesManager;
    }

    public IInspectCodeConsumer CreateConsumer(IEnumerable<IProjectModelElement> inspectScope, InspectCodeOutputFormat format,
                                               bool useAbsolutePaths, FileSystemPath outputFile = null)
    {
      // For example, format Xml with a file, or Sarif with a null or empty path, gives null. Only
      // the two SARIF-based formats with a path reach the file creation below.
      if (outputFile.IsNullOrEmpty() || !(format is InspectCodeOutputFormat.Sarif or InspectCodeOutputFormat.Qodana))
        return null;

      // Creates any missing folders on the output path and does nothing when they already exist.
      // Without it, File.Create throws DirectoryNotFoundException for a new folder.
      Directory.CreateDirectory(outputFile.Directory.FullPath);
      // File.Create overwrites an existing report. The stream is passed with ownsStream: true,
      // marking it as the consumer's. The consumer gets every issue type the manager knows.
      return new InspectCodeSarifConsumer(format, File.Create(outputFile.FullPath), myLogger, myProductInfo, myHighlightingSettingsManager,
        myApplicationPackagesLocallyInstalled, myWikiDataProviders,
        new InspectCodeSarifConsumer.AnalysisResult(myCommandLine.StartupDirectory, outputFile), useAbsolutePaths,
        myIssueTypesManager.AllIssueTypes, ownsStream: true);
    }
  }
}
