/*
 * Collects the project files that should be inspected: a file is kept only if it passes the filter
 * given to the constructor, is not generated, and at least one language-specific daemon behavior
 * of its source files runs in solution analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.GeneratedCode;

namespace JetBrains.CommandLine.InspectCode
{
  public class CollectFilesForSolutionAnalysisVisitor : RecursiveProjectVisitor
  {
    private readonly Predicate<IProjectFile> myFilter;
    private readonly List<IProjectFile> myFiles = new List<IProjectFile>();
    public CollectFilesForSolutionAnalysisVisitor(Predicate<IProjectFile> filter)
    {
      myFilter = filter;
    }

    public List<IProjectFile> Files
    {
      get { return myFiles; }
    }

    public override void VisitProjectFile(IProjectFile projectFile)
    {
      if (myFilter(projectFile))
      {
        if (!GeneratedUtils.IsGeneratedFile(projectFile))
        {
          // A project file can map to several source files, and one matching behavior on any of
          // them is enough. A file with no source files is never added.
          if (projectFile.ToSourceFiles().SelectMany(file => DaemonUtil.GetLanguageSpecificDaemonBehaviors(file)).Any(behavior => behavior.RunInSolutionAnalysis))
          {
            myFiles.Add(projectFile);
          }
        }
      }
    }
  }
}
