/*
 * Solution component that builds the report-writing consumer for an inspection run, handing it the
 * command line, logger, shell locks and report writer it received by injection.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Hosting;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  [SolutionComponent]
  public class InspectCodeConsumerFactory : IInspectCodeConsumerFactory
  {
    private readonly ICommandLine myCommandLine;
    private readonly ILogger myToolLogger;
    private readonly IShellLocks myShellLocks;
    private readonly IssuesReportWriter myReportWriter;

    public InspectCodeConsumerFactory(ICommandLine commandLine, ILogger toolLogger, IShellLocks shellLocks, IssuesReportWriter reportWriter)
    {
      myCommandLine = commandLine;
      myToolLogger = toolLogger;
      myShellLocks = shellLocks;
      myReportWriter = reportWriter;
    }

    /// <summary>
    /// Virtual, so a derived factory can substitute its own consumer. The outputFile parameter
    /// defaults to null, which leads to the null result described below, and Qodana is excluded the
    /// same way as Sarif.
    /// </summary>
    public virtual IInspectCodeConsumer CreateConsumer(IEnumerable<IProjectModelElement> inspectScope, InspectCodeOutputFormat format,
                                                       bool useAbsolutePaths, FileSystemPath outputFile = null)
    {
      // With no output file there is no report, and SARIF reports are another factory's. The result
      // is then null, and callers must cope with a missing consumer.
      if (outputFile.IsNullOrEmpty() || format is InspectCodeOutputFormat.Sarif or InspectCodeOutputFormat.Qodana)
        return null;

      // The caller owns the returned consumer and must dispose it, since issues reach the file
      // only during Dispose.
      return new InspectCodeConsumer(myCommandLine, myToolLogger, myShellLocks, myReportWriter, inspectScope, format, useAbsolutePaths, outputFile);
    }
  }
}
