/*
 * Contract for a disposable sink that receives analysis issues one at a time.
 */
using System;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  public interface IInspectCodeConsumer : IDisposable
  {
    void Consume(IIssue issue);
  }
}
