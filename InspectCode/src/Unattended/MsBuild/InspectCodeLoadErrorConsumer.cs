/*
 * Reports solution and project load errors through the logger as outer-world errors, one entry for
 * each error, and does nothing else with them.
 */
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.Diagnostic;
using JetBrains.ProjectModel.ProjectsHost.Impl;
using JetBrains.Util;
using System.Collections.Generic;

namespace JetBrains.CommandLine.InspectCode.Unattended.MsBuild
{
  [ProjectsHostComponent]
  public class InspectCodeLoadErrorConsumer : LoadErrorConsumerBase
  {
    private readonly ILogger myLogger;

    public InspectCodeLoadErrorConsumer(ILogger logger)
    {
      myLogger = logger;
    }

    public override void Consume(ISolutionMark solutionMark, ISolutionLoadError error)
    {
      myLogger.ErrorOuterWorld(error.PresentableText);
    }

    public override void Consume(IProjectMark projectMark, ICollection<IProjectLoadError> errors)
    {
      // Each project error is logged separately; an empty collection logs nothing.
      foreach (var error in errors)
      {
        myLogger.ErrorOuterWorld(error.PresentableText);
      }
    }
  }
}
