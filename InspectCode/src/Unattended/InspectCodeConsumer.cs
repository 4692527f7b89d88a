/*
 * Buffers each issue reported during an inspection and, when disposed, writes them all as one
 * report to the output file in XML, HTML or text form. Consume can run on several threads, so
 * additions are locked. Dispose takes a single snapshot of the list, so issues consumed after it
 * starts are not written. Writing happens under the shell's reentrancy guard and read lock, with a
 * no-op progress indicator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Hosting;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  internal class InspectCodeConsumer : IInspectCodeConsumer
  {
    private readonly FileSystemPath myStartupDirectory;
    private readonly ILogger myLogger;
    private readonly IShellLocks myShellLocks;
    private readonly IssuesReportWriter myReportWriter;
    private readonly IEnumerable<IProjectModelElement> myInspectScope;
    private readonly InspectCodeOutputFormat myFormat;
    private readonly FileSystemPath myOutputFile;

    private readonly ICollection<IIssue> myIssues = new List<IIssue>();

    public InspectCodeConsumer([NotNull] ICommandLine commandLine, [NotNull] ILogger logger, [NotNull] IShellLocks shellLocks,
                               [NotNull] IssuesReportWriter reportWriter, [NotNull] IEnumerable<IProjectModelElement> inspectScope,
                               InspectCodeOutputFormat format, bool useAbsolutePaths, [NotNull] FileSystemPath outputFile)
    {
      // When absolute paths are requested no startup directory is kept, so the report writer
      // receives null instead of a base directory.
      myStartupDirectory = useAbsolutePaths ? null : commandLine.StartupDirectory;
      myLogger = logger;
      myShellLocks = shellLocks;
      myReportWriter = reportWriter;
      myInspectScope = inspectScope;
      myFormat = format;
      myOutputFile = outputFile;
    }

    public void Consume(IIssue issue)
    {
      lock (myIssues)
        myIssues.Add(issue);
    }

    public void Dispose()
    {
      myLogger.Verbose("Writing inspection report to {0}", myOutputFile);

      myShellLocks.ReentrancyGuard.Execute("InspectCodeRunner.ExecuteSWEA", () =>
        myShellLocks.ExecuteWithReadLock(
          () => myOutputFile.WriteStream(stream =>
          {
            // Writes the raw report; the Html and Text cases wrap this action in a transformer
            // that converts its output under the given title.
            Action<IProgressIndicator, Stream> innerAction = (progress, output) =>
              myReportWriter.WriteReport(progress, output, myStartupDirectory, myInspectScope, myIssues.ToList());

            Action<IProgressIndicator, Stream> outputAction;
            switch (myFormat)
            {
              case InspectCodeOutputFormat.Xml:
                outputAction = innerAction;
                break;

              case InspectCodeOutputFormat.Html:
                outputAction = Shell.Instance.GetComponent<IssuesReportTransformer>().TransformToHtml(innerAction, "Issues Report");
                break;

              case InspectCodeOutputFormat.Text:
                outputAction = Shell.Instance.GetComponent<IssuesReportTransformer>().TransformToText(innerAction, "Issues Report");
                break;

              // Any other format, such as Sarif or Qodana, throws ArgumentOutOfRangeException
              // here; the factory does not create this consumer for those two.
              default:
                throw new ArgumentOutOfRangeException();
            }

            outputAction(NullProgressIndicator.Create(), stream);
          }
          )));

      myLogger.Info("Inspection report was written to {0}", myOutputFile);
    }
  }
}
