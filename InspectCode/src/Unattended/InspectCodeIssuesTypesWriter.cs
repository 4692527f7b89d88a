/*
 * Writes a report of inspection issue types to a caller-supplied stream in the requested output
 * format. The XML, HTML and text formats all go through the shared issue types writer. Both SARIF
 * formats instead construct a SARIF consumer from the stored services and every known issue type,
 * then dispose it straight away. The constructor only stores injected services, which feed those
 * two paths.
 */
using System;
using System.IO;
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Progress;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Feature.Services.Explanatory;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
    [ShellComponent]
    public class InspectCodeIssuesTypesWriter
    {
        private readonly ILogger myLogger;
        private readonly IProductInfo myProductInfo;
        private readonly HighlightingSettingsManager myHighlightingSettingsManager;
        private readonly ApplicationPackagesLocallyInstalled myApplicationPackagesLocallyInstalled;

        /// <summary>
        /// Passed through unchanged to the SARIF consumer.
        /// </summary>
        private readonly IImmutableEnumerable<ICodeInspectionWikiDataProvider>
          myWikiDataProviders;

        private readonly IssuesTypesWriter myIssuesTypesWriter;
        private readonly IssueTypesManager myIssueTypesManager;

        public InspectCodeIssuesTypesWriter(ILogger logger,
                                            IProductInfo productInfo,
                                            HighlightingSettingsManager highlightingSettingsManager,
                                            ApplicationPackagesLocallyInstalled
                                              applicationPackagesLocallyInstalled,
                                            IImmutableEnumerable<ICodeInspectionWikiDataProvider>
                                              wikiDataProviders, IssuesTypesWriter issuesTypesWriter,
                                            IssueTypesManager issueTypesManager)
        {
            myLogger = logger;
            myProductInfo = productInfo;
            myHighlightingSettingsManager = highlightingSettingsManager;
            myApplicationPackagesLocallyInstalled = applicationPackagesLocallyInstalled;
            myWikiDataProviders = wikiDataProviders;
            myIssuesTypesWriter = issuesTypesWriter;
            myIssueTypesManager = issueTypesManager;
        }

        /// <summary>
        /// Any format outside the five handled values throws ArgumentOutOfRangeException, so a new
        /// output format needs its own case here.
        /// </summary>
        public void WriteIssuesTypesReport(InspectCodeOutputFormat format, IProgressIndicator progress,
                                           Stream stream)
        {
            switch (format)
            {
                case InspectCodeOutputFormat.xml:
                case InspectCodeOutputFormat.html:
                case InspectCodeOutputFormat.text:
                    // The format is not passed on, so the three formats get output from the same
                    // call and cannot differ by format here.
                    myIssuesTypesWriter.WriteIssuesTypesReport(progress, stream);
                    break;

                case InspectCodeOutputFormat.sarif:
                case InspectCodeOutputFormat.sarifv1:
                    // The using body is empty, so all SARIF output has to come from the consumer's
                    // construction and disposal; no analysis result is given, leaving the full
                    // issue type list as the only content source.
                    using (new InspectCodeSarifConsumer(format, stream, myLogger, myProductInfo,
                             myHighlightingSettingsManager, myApplicationPackagesLocallyInstalled,
                             myWikiDataProviders, analysisResult: null,
                             includeAbsolutePaths: false, myIssueTypesManager.AllIssueTypes))
                    {
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, null);
            }
        }
    }
}
