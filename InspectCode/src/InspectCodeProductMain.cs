/*
 * Runs one code inspection from the command line and returns its exit code. Run first checks that
 * the output file can be written, writes debug dumps when asked, and validates the settings. When
 * only issue types are requested, it writes that report and stops before any solution is opened.
 * Otherwise it opens the solution through the MsBuild host and waits for the PSI caches. It then
 * resolves the scope, which is either the whole solution or named and wildcard projects, and
 * collects the files with CollectFilesForSolutionAnalysisVisitor under a read lock. It passes both
 * to InspectCodeRunner and, in a finally block, unloads the solution under a write lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Annotations;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.InspectCode.Settings;
using JetBrains.Threading;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.MsBuild;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.GeneratedCode;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.ProjectModel.Impl.Sdk;

namespace JetBrains.CommandLine.InspectCode
{
  [ShellComponent]
  public class InspectCodeProductMain : IProductMain
  {
    /// <summary>
    /// An included project name that contains this character is treated as a wildcard pattern and
    /// is not looked up by exact name.
    /// </summary>
    private const string PROJECT_NAME_WILDCARD_CHAR = "*";

    private readonly IThreading myInvocator;
    private readonly IShellLocks myShellLocks;
    private readonly IToolLogger myLogger;
    private readonly IInspectCodeSettings mySettings;
    private readonly IProductCommandLineArguments myArgumentsRaw;
    private readonly IssuesTypesWriter myIssuesTypesWriter;
    private readonly MsBuildSolutionHost mySolutionHost;
    private readonly SolutionsManager mySolutionsManager;
    private readonly PlatformManager myPlatformManager;
    private readonly ISdkManager mySdkManager;
    
    public InspectCodeProductMain(
      IThreading invocator,
      IShellLocks shellLocks, 
      IToolLogger logger,
      IInspectCodeSettings settings,
      MsBuildSolutionHost solutionHost,
      SolutionsManager solutionsManager,
      PlatformManager platformManager, 
      ISdkManager sdkManager, 
      IProductCommandLineArguments argumentsRaw,
      IssuesTypesWriter issuesTypesWriter
    )
    {
      myInvocator = invocator;
      myShellLocks = shellLocks;
      myLogger = logger;
      mySettings = settings;
      mySolutionHost = solutionHost;
      mySolutionsManager = solutionsManager;
      myPlatformManager = platformManager;
      mySdkManager = sdkManager;
      myArgumentsRaw = argumentsRaw;
      myIssuesTypesWriter = issuesTypesWriter;
    }

    /// <summary>
    /// Exit codes are 0 for success or for a written issue-types report. They are 1 for an
    /// unwritable output file, invalid settings, a failed solution open or any caught exception,
    /// and 3 for an empty scope or no files to inspect.
    /// </summary>
    public int Run()
    {
      var outputStorageFile = mySettings.OutputFile;
      if (!DumpUtils.CanDumpToFile(outputStorageFile, myLogger))
        return 1;

      if (mySettings.Debug)
      {
        using (var block = myLogger.OpenBlock("Dump platforms"))
        {
          var writer = new StringWriter();
          myPlatformManager.Dump(writer, null, null);
          block.Debug(writer.ToString());
        }

        using (var block = myLogger.OpenBlock("Dump SDK manager"))
        {
          var writer = new StringWriter();
          mySdkManager.Dump(writer);
          block.Debug(writer.ToString());
        }

        using (var block = myLogger.OpenBlock("Running with options"))
        {
          block.Debug(myArgumentsRaw.Serialize());
        }        
      }
        
      string errorMessage;
      if (!mySettings.IsValid(out errorMessage))
      {
        myLogger.Error(errorMessage);
        return 1;
      }

      // This branch needs no solution, so it returns before OpenSolution and the cache wait.
      if (mySettings.DumpIssuesTypes)
      {
        mySettings.OutputFile.WriteStream(writer =>
        {
          myIssuesTypesWriter.WriteIssuesTypesReport(NullProgressIndicator.Instance, writer, null);
        });
        return 0;
      }

      var solution = OpenSolution(mySettings.SolutionFile);
      if (solution == null)
        return 1;

      // The wait comes before the scope and the files are collected.
      solution.GetPsiServices().Caches.WaitForCaches("Inspect code", "Cancel");
      
      // The solution's own logger writes the solution dump blocks, while errors and scope messages
      // still go to myLogger.
      var logger = solution.GetComponent<IToolLogger>();

      try
      {
        var outputFile = mySettings.OutputFile;

        if (mySettings.Debug)
        {
          using (var block = logger.OpenBlock("Dump solution"))
          {
            var writer = new StringWriter();
            // Both solution dumps read the project model, so they run inside read-lock actions.
            solution.Locks.ExecuteOrQueueReadLock("Dump solution", () =>
            {
              solution.Dump(writer);
              solution.GetComponent<IAssemblyCollection>().Dump(writer);
              block.Debug(writer.ToString());
            });
          }

          using (var block = logger.OpenBlock("Dump psi modules"))
          {
            var writer = new StringWriter();
            solution.Locks.ExecuteOrQueueReadLock("Dump psi modules", () =>
            {
              solution.GetPsiServices().Modules.Dump(writer, (_, __, ___) => { }, true, true);
              block.Debug(writer.ToString());
            });
          }
        }

        // Null stands for the whole solution, so an empty IncludedProjects array inspects
        // everything.
        string[] specificProjects = null;
        if (mySettings.IncludedProjects.Length > 0)
        {
          specificProjects = mySettings.IncludedProjects;
        }
        
        var elements = CollectInspectionsScope(solution, specificProjects).AsArray();
        if (elements.IsEmpty())
        {
          myLogger.Error("No items were found to inspect.");
          return 3;
        }
        // The scope is materialised first because Run tests it for emptiness before passing it on.
        var allFiles = CollectFilesToInspect(solution, elements).AsArray();

        if (allFiles.IsEmpty())
        {
          myLogger.Error("No files to inspect were found.");
          return 3;
        }

        solution.GetComponent<InspectCodeRunner>().Run(elements, allFiles, outputFile);
        return 0;
      }
      catch (Exception e)
      {
        myLogger.Error(e.Message);
        return 1;
      }
      finally
      {
        CloseSolution(solution);
      }
    }

    [CanBeNull]
    private ISolution OpenSolution(FileSystemPath solutionFilePath)
    {
      myLogger.Info("Opening solution {0}", solutionFilePath);
      // The always-true predicate accepts every project in the solution file, and the MSBuild
      // properties come from the settings.
      var profile = new MsBuildDefaultUserProfile(JetPredicate<SolutionFileParser.SlnFileProject>.True, mySettings.Properties, null); 
      if (!mySolutionHost.OpenSolution(solutionFilePath, profile))
      {
        myLogger.Error("Solution open failed {0}", solutionFilePath);
        return null;
      }
      myLogger.Debug("Solution {0} opened", solutionFilePath);
      var solution = mySolutionsManager.Solution;
      Assertion.Assert(solution != null, "solution != null");
      return solution;
    }

    private void CloseSolution(ISolution solution)
    {
      // Unloading runs under the shell write lock, reached through the reentrancy guard in
      // ExecuteWithWriteLock, and is wrapped in Logger.Catch.
      ExecuteWithWriteLock("IncpectCode.CloseSolution", () =>
      {
        myLogger.Debug("Closing solution {0}", solution.SolutionFilePath);
        Logger.Catch(() => mySolutionHost.UnloadSolution());
        myLogger.Debug("Solution {0} closed", solution.SolutionFilePath);
      });
    }  

    private IEnumerable<IProjectModelElement> CollectInspectionsScope(ISolution solution, [CanBeNull] string[] specificProjects)
    {
      // A set keeps each project only once. For example, "Core" given both as a name and through
      // "Co*" is added a single time.
      var result = new HashSet<IProjectModelElement>();
      myLogger.Info("Collecting inspection scope");
      
      // When the whole solution is inspected, the solution element itself is the only scope entry,
      // and the visitor later walks all of its projects.
      if (specificProjects == null)
      {
        myLogger.Info("Will inspect entire solution");
        result.Add(solution);
      }
      else
      {
        myShellLocks.ExecuteOrQueueReadLock("InspectCode.CollectInspectionsScope", () =>
        {
          // The names are split into exact names and wildcard patterns. Duplicate entries on the
          // command line collapse in each set.
          var projects = specificProjects
            .Where(projectName => !projectName.Contains(PROJECT_NAME_WILDCARD_CHAR))
            .ToHashSet();
          var projectNameWildCards = specificProjects
            .Where(projectName => projectName.Contains(PROJECT_NAME_WILDCARD_CHAR))
            .ToHashSet();

          foreach (var projectName in projects)
          {
            var project = solution.GetProjectByName(projectName);
            // An unknown exact name only logs a warning. If no name resolves and no wildcard
            // matches, the result stays empty and Run returns 3.
            if (project == null)
            {
              myLogger.Warn("Can't find project by name {0}", projectName);
              continue;
            }
            result.Add(project);
          }

          // A project is included when any of the wildcards matches its name, and every project in
          // the solution is tested.
          bool IsMatch(IProject project) => projectNameWildCards.Any(wildcard => Match(project.Name, wildcard)); 

          foreach (var project in solution.GetAllProjects().Where(IsMatch))
          {
            result.Add(project);
          }
        });
        if (!result.IsEmpty())
        {
          myLogger.Info("Will inspect {0} {1}: {2}",
                               result.Count,
                               result.CountIs(1) ? "project" : "projects",
                               result.AggregateString("; ", (sb, element) => sb.Append(element.Name))
            );
        }
      }

      myLogger.Debug("Inspection scope collected");
      return result;
    }

    /// <summary>
    /// The visitor's filter drops any file that the daemon's excluded-files manager marks to skip.
    /// One visitor runs over every scope element, so its list gathers the files of all of them.
    /// </summary>
    private IEnumerable<IProjectFile> CollectFilesToInspect(ISolution solution, IEnumerable<IProjectModelElement> scope)
    {
      var daemonExcludedFilesManager = DaemonExcludedFilesManager.GetInstance(solution);
      var visitor = new CollectFilesForSolutionAnalysisVisitor(file => !daemonExcludedFilesManager.IsToSkip(file));

      myShellLocks.ExecuteOrQueueReadLock("InspectCode.CollectFilesToInspect", () =>
      {
        myLogger.Debug("Collecting files in specified projects.");
        foreach (var element in scope)
          element.Accept(visitor);
      });

      // The returned list is the visitor's own list, not a copy.
      return visitor.Files;
    }

    private void ExecuteWithWriteLock(string name, Action action)
    {
      // The write lock is taken through the threading reentrancy guard under the given name, not
      // directly on the calling stack.
      myInvocator.ReentrancyGuard.Execute(name, () => myShellLocks.ExecuteWithWriteLock(action));      
    }
    
    /// <summary>
    /// Regex.IsMatch is case-sensitive here, so the pattern "core*" does not match a project named
    /// "CoreLib".
    /// </summary>
    private static bool Match([NotNull] string name, [NotNull] string wildcard)
    {
      // Only "*" is rewritten, to ".*". For example, "Core*" becomes the pattern "^Core.*$". The
      // rest of the wildcard is matched as written, and the whole name must match.
      return Regex.IsMatch(name, "^" + Regex.Escape(wildcard).Replace(Regex.Escape(PROJECT_NAME_WILDCARD_CHAR), ".*") + "$");
    }
  }
}
