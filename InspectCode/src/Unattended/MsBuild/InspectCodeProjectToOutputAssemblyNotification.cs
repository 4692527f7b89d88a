/*
 * Turns each notice about an unusable referenced project into an outer-world error on the injected
 * logger. The message says whether the project failed to load or was absent, and whether its
 * output assembly was used instead.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost.OutputAssemblies;
using JetBrains.ProjectModel.ProjectsHost.Impl;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.MsBuild
{
  [ProjectsHostComponent]
  public class InspectCodeProjectToOutputAssemblyNotification : ProjectToOutputAssemblyNotification
  {
    readonly ILogger myLogger;

    public InspectCodeProjectToOutputAssemblyNotification(ILogger logger)
    {
      myLogger = logger;
    }

    public override void Notify(IProjectMark projectMark, FileSystemPath outputAssemblyPath)
    {
      // A ProjectMark instance is reported as a project that failed to load; any other mark type
      // is reported as missing from the solution.
      var situation = projectMark is ProjectMark ? "wasn't loaded" : "not found in the solution";
      // A null path means there was no output assembly to fall back to. For example, project 'A'
      // as a ProjectMark with no path logs "Referenced project 'A' wasn't loaded, it's output
      // assembly wasn't found either."
      var what = outputAssemblyPath == null ? 
            "it's output assembly wasn't found either." : "switched to output assembly.";
      var message = string.Format("Referenced project '{0}' {1}, {2}", projectMark.Name, situation, what);
      myLogger.ErrorOuterWorld(message);
    }
  }
}
