/*
 * Fans every issue out to several wrapped consumers after a severity filter, and disposes all of
 * them when it is disposed.
 */
using System.Collections.Generic;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Feature.Services.Daemon;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  public class AggregateInspectCodeConsumer : IInspectCodeConsumer
  {
    private readonly ICollection<IInspectCodeConsumer> myConsumers;
    private readonly Severity myMinSeverity;

    public AggregateInspectCodeConsumer(ICollection<IInspectCodeConsumer> consumers, Severity minSeverity)
    {
      myConsumers = consumers;
      myMinSeverity = minSeverity;
    }

    public void Dispose()
    {
      foreach (var consumer in myConsumers)
        consumer.Dispose();
    }

    public void Consume(IIssue issue)
    {
      // Severity compares as ordered: an issue exactly at the minimum passes, and anything lower
      // reaches no consumer.
      if (issue.GetSeverity() < myMinSeverity)
        return;

      foreach (var consumer in myConsumers)
        consumer.Consume(issue);
    }
  }
}
