/*
 * Collects, during a project-model walk, the project files that code inspection should analyse;
 * read Files after the visit has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.GeneratedCode;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  public class CollectFilesForSolutionAnalysisVisitor : RecursiveProjectVisitor
  {
    private readonly Predicate<IProjectFile> myFilter;
    private readonly List<IProjectFile> myFiles = new List<IProjectFile>();

    public CollectFilesForSolutionAnalysisVisitor(Predicate<IProjectFile> filter)
    {
      myFilter = filter;
    }

    public List<IProjectFile> Files => myFiles;

    public override void VisitProjectFile(IProjectFile projectFile)
    {
      // A file is kept only if the caller's filter accepts it, it is not generated, and at least
      // one of its source files has a language daemon behavior that runs in find-code-issues; a
      // project file with no source files is skipped.
      if (myFilter(projectFile) && !projectFile.IsGeneratedFile())
      {
        var anyBehaviors = projectFile.ToSourceFiles()
          .SelectMany(file => file.GetLanguageSpecificDaemonBehaviors())
          .Any(behavior => behavior.RunInFindCodeIssues);
        if (anyBehaviors)
          myFiles.Add(projectFile);
      }
    }
  }
}
