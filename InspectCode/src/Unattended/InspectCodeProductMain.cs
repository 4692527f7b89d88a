/*
 * Runs one command-line inspection and turns its outcome into an exit code: 0 for success, printed
 * help or an issue-types dump, 1 for failures, and 3 when nothing is found to inspect. Main checks
 * the output target and arguments, then waits for platform initialisation by pumping the
 * dispatcher. It then opens the solution, settles caches and documents, collects the project scope
 * and files, and hands them to InspectCodeRunner. File-system tracking and a write-lock diagnostic
 * handler are changed for the run and restored in a finally block that also closes the solution.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.changes;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.InitializationLogger;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.platforms;
using JetBrains.CommandLine.Common.Console.BatchTool;
using JetBrains.CommandLine.Common.Console.Util;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Impl.Sdk;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost.Impl;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.SourceFile;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.GeneratedCode;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.Threading;
using JetBrains.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel.MSBuild;
using JetBrains.ReSharper.Feature.Services;

// ReSharper disable once CheckNamespace

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  public class InspectCodeProductMain
  {
    /// <summary>
    /// Any project name containing this character is treated as a pattern by
    /// CollectInspectionsScope and Match rather than as an exact name.
    /// </summary>
    private const string PROJECT_NAME_WILDCARD_CHAR = "*";

    /// <summary>
    /// Resolves the component inside the reentrancy guard and returns whatever the lambda assigned,
    /// which stays default(T) if the lambda has not run by the time Execute returns.
    /// </summary>
    private static T GetComponent<T>(IThreading invocator, IComponentContainer container)
    {
      var component = default(T);

      invocator.ReentrancyGuard.Execute("GetComponent", () => component = container.GetComponent<T>());

      return component;
    }

    /// <summary>
    /// Entry point of the product.
    /// </summary>
    [PublicStaticIntMain]
    public static int Main(IThreading invocator,
                           IComponentContainer container,
                           IShellLocks shellLocks,
                           ILogger logger,
                           IInspectCodeSettings settings,
                           IProductCommandLineArguments argumentsRaw)
    {
      var outputFile = settings.OutputFile;

      // Checked first so that an unusable output destination fails with exit code 1 before any
      // platform or solution work starts.
      if (!DumpUtils.CanDumpToFile(outputFile, logger))
      {
        return 1;
      }

      if (settings.Debug)
      {
        logger.Info("Dump platforms");
        var platformsSw = new StringWriter();
        GetComponent<PlatformManager>(invocator, container)
          .Dump(platformsSw, /* platformContext */ null, /* customPlatformProviderPath */ null);
        logger.Info(platformsSw.ToString());

        logger.Info("Dump SDK manager");
        var sdkSw = new StringWriter();
        GetComponent<ISdkManager>(invocator, container).Dump(sdkSw);
        logger.Info(sdkSw.ToString());

        logger.Info("Running with options");
        logger.Info(argumentsRaw.Serialize());
      }

      // Only arguments of this generic type carry a parse result; for any other argument object
      // the switch is skipped, and results other than help or invalid fall through.
      var codeOptions = argumentsRaw as IProductCommandLineArguments<ICodeSettingsDataWithExtensions>;

      if (codeOptions != null)
        switch (codeOptions.CommandLineResult)
        {
          case ParseCommandLineResult.JUST_PRINT_HELP:
            // This is a success path - in case of printing help requested from command line - print just it and stop.
            return 0;
          case ParseCommandLineResult.INVALID:
            return 1;
        }

      string invalidSettingsMessage;
      if (!settings.IsValid(out invalidSettingsMessage))
      {
        logger.ErrorOuterWorld(invalidSettingsMessage);
        return 1;
      }

      // The delayed strategy completes initialisation only when waited for; the callback flips
      // done, and pumping one dispatcher message at a time lets queued work run until it fires.
      var initializationStrategy = GetComponent<IInitializationStrategy>(invocator, container);
      var done = false;
      initializationStrategy.Wait(() => { done = true; }, EternalLifetime.Instance);
      while (!done)
        JetDispatcher.PumpMessagesOnce();


      // Writes the issue-types report and exits with 0 without opening a solution; with no output
      // file the report goes to Stream.Null and is discarded.
      if (settings.DumpIssuesTypes)
      {
        Action<Stream> dumpAction = stream =>
          GetComponent<IssuesTypesWriter>(invocator, container).WriteIssuesTypesReport(NullProgressIndicator.Instance,
            stream);
        if (!outputFile.IsNullOrEmpty())
          outputFile.WriteStream(dumpAction);
        else
          dumpAction(Stream.Null);
        return 0;
      }

      var solution = OpenSolution(settings.SolutionFile, shellLocks, logger,
        GetComponent<SolutionHostManager>(invocator, container));
      if (solution == null)
        return 1;

      JetDispatcher.PumpMessagesOnce();

      // Tracking is switched off for the whole run, and the previous value is kept so that the
      // finally block restores it even after an error.
      var fsTracker = solution.GetComponent<IFileSystemTracker>();
      var enabled = fsTracker.Enabled;
      fsTracker.Enabled = false;

      // Wait for the caches and pump messages before and after flush operations, as they may cause a thread switch,
      // which can result in an excessive number of dispatcher messages
      solution.Locks.ExecuteOrQueueReadLock("Inspect code",
        () => { solution.GetPsiServices().Caches.WaitForCaches("Inspect code", "Cancel"); });
      JetDispatcher.PumpMessagesOnce();

      // The flush sits between two cache waits because the flushed changes can start new cache
      // work, which the second wait lets finish before documents are committed.
      solution.Locks.ExecuteOrQueueReadLock("Inspect code", () =>
        solution.GetPsiServices().GetComponent<CommandLineFileDependenciesSynchronizer>().ManualFlushChanged());
      JetDispatcher.PumpMessagesOnce();

      solution.Locks.ExecuteOrQueueReadLock("Inspect code", () =>
        {
          solution.GetPsiServices().Caches.WaitForCaches("Inspect code", "Cancel");
          logger.Verbose("Caches are Idle");
        });

      JetDispatcher.PumpMessagesOnce();

      solution.Locks.ExecuteOrQueueReadLock("Inspect code", () =>
        {
          solution.GetPsiServices().Files.CommitAllDocuments();
          logger.Verbose("Documents are commited");
        });

      JetDispatcher.PumpMessagesOnce();

      // Shared by the change handler, which appends, and reportOwnerLocks, which drains it; every
      // access takes lock(changesLog) because the two may run concurrently.
      var changesLog = new StringBuilder(1024);

      // Takes a snapshot and clears the buffer, so each error shows only the file changes logged
      // since the previous report.
      EventHandler<BeforeAcquiringWriteLockEventArgs> reportOwnerLocks = (sender, args) =>
      {
        string log;
        lock (changesLog)
        {
          log = changesLog.ToString();
          changesLog.Clear();
        }
        logger.Error("Asking for writer lock unexpected. File changes: \r\n{0}", log);
      };

      solution.GetComponent<ChangeManager>().Changed2.Advise(EternalLifetime.Instance, evts =>
      {
        // Each changed file becomes one line: four spaces, the file name, then the change type in
        // braces.
        var fileHistoryEvents = evts.ChangeMap.GetChanges<PsiModuleChange>().SelectMany(evt => evt.FileChanges);
        foreach (var fileEvent in fileHistoryEvents)
        {
          lock (changesLog)
            changesLog.AppendLine("    " + fileEvent.Item.Name + " {" + fileEvent.Type + "}");
        }
      });

      // Attached only after the solution has settled and detached in the finally block, so it
      // reports write-lock requests made during inspection.
      solution.Locks.ContentModelLocks.BeforeAcquiringWriteLock += reportOwnerLocks;

      try
      {
        if (settings.Debug)
        {
          logger.Info("Dump solution");
          {
            var writer = new StringWriter();
            solution.Locks.ExecuteOrQueueReadLock("Dump solution", () =>
              {
                solution.Dump(writer);
                solution.GetComponent<IAssemblyCollection>().Dump(writer);
                logger.Info(writer.ToString());
              });
          }

          logger.Info("Dump psi modules");
          {
            var writer = new StringWriter();
            solution.Locks.ExecuteOrQueueReadLock("Dump psi modules", () =>
              {
                solution.GetPsiServices().Modules.Dump(writer, PsiModulesUtil.DumpPsiSourceFile, true, true);
                logger.Info(writer.ToString());
              });
          }
        }


        // An empty IncludedProjects array becomes null, which CollectInspectionsScope reads as the
        // whole solution.
        string[] specificProjects = null;
        if (settings.IncludedProjects.Length > 0)
        {
          specificProjects = settings.IncludedProjects;
        }

        var scope = CollectInspectionsScope(solution, specificProjects, logger, shellLocks).AsArray();
        // An empty scope happens only when projects were named but none was found and no wildcard
        // matched; that returns 3, not 1.
        if (scope.IsEmpty())
        {
          logger.ErrorOuterWorld("No items were found to inspect.");
          return 3;
        }

        IProjectFile[] files = null;
        solution.Locks.ExecuteOrQueueReadLock("Collect files...",
          () => { files = CollectFilesToInspect(solution, scope, logger).AsArray(); });
        // Files are collected under a read lock; Assert flags a null result before IsEmpty checks
        // for an empty one.
        if (files.Assert("files != null").IsEmpty())
        {
          logger.ErrorOuterWorld("No files to inspect were found.");
          return 3;
        }

        var runner = solution.GetComponent<InspectCodeRunner>();
        // Runner success maps to 0 and failure to 1.
        return runner.Run(scope, files, settings.Format, settings.UseAbsolutePaths, outputFile)
          ? 0
          : 1;
      }
      catch (Exception ex)
      {
        // Any exception is reduced to its message and exit code 1; the finally block below still
        // runs.
        logger.Error(ex.Message);
        return 1;
      }
      finally
      {
        // Undoes the setup in reverse: detach the handler, restore tracking, then close the
        // solution under a write lock.
        solution.Locks.ContentModelLocks.BeforeAcquiringWriteLock -= reportOwnerLocks;
        fsTracker.Enabled = enabled;
        CloseSolution(solution, logger, container.GetComponent<SolutionHostManager>(),
          shellLocks);
      }
    }

    [CanBeNull]
    private static ISolution OpenSolution(FileSystemPath solutionFilePath, IShellLocks shellLocks, ILogger logger,
                                          SolutionHostManager solutionHost)
    {
      logger.Verbose("Opening solution {0}", solutionFilePath);
      shellLocks.ReentrancyGuard.Execute("Open solution", () => solutionHost.OpenSolution(solutionFilePath, null));
      // Success is judged by CurrentSolution after the open call, not by any return value; null
      // logs an error and Main returns 1.
      var solution = solutionHost.CurrentSolution;
      if (solution == null)
      {
        logger.ErrorOuterWorld("Solution open failed {0}", solutionFilePath);
        return null;
      }

      logger.Verbose("Solution {0} opened", solutionFilePath);
      return solution;
    }

    private static void CloseSolution(ISolution solution, ILogger logger, SolutionHostManager solutionHost,
                                      IShellLocks shellLocks)
    {
      ExecuteWithWriteLock("InspectCode.CloseSolution", shellLocks, () =>
      {
        logger.Verbose("Closing {0}", solution);
        solutionHost.CloseSolution();
      });
    }

    private static IEnumerable<IProjectModelElement> CollectInspectionsScope(
      ISolution solution,
      [CanBeNull] string[] specificProjects,
      ILogger logger,
      IShellLocks shellLocks)
    {
      // A set, so a project that is named exactly and also matches a wildcard is added only once.
      var result = new HashSet<IProjectModelElement>();

      logger.Verbose("Collecting inspection scope");
      if (specificProjects == null)
      {
        logger.Verbose("Will inspect entire solution");
        result.Add(solution);
      }
      else
      {
        shellLocks.ExecuteOrQueueReadLock("InspectCode.CollectInspectionsScope"
          , () =>
          {
            // Names are split by the wildcard character, e.g. ["Core", "Tests*"] gives exact
            // {"Core"} and patterns {"Tests*"}.
            var projectNames = specificProjects.Where(projectName => !projectName.Contains(PROJECT_NAME_WILDCARD_CHAR)).ToHashSet();
            var projectNameWildCards = specificProjects.Where(projectName => projectName.Contains(PROJECT_NAME_WILDCARD_CHAR)).ToHashSet();

            foreach (var projectName in projectNames)
            {
              var project = solution.GetProjectByName(projectName);
              // A missing exact name is only a warning; that project is skipped and the others are
              // still used.
              if (project == null)
              {
                logger.Warn("Can't find project by name {0}", projectName);
                continue;
              }

              result.Add(project);
            }

            // Every project in the solution is tested against all patterns and kept if any one
            // matches.
            foreach (var project in solution.GetAllProjects().Where(project => projectNameWildCards.Any(wildcard => Match(project.Name, wildcard))))
            {
              result.Add(project);
            }
          });

        if (!result.IsEmpty())
        {
          // Logged only for a non-empty result, with the noun singular when the count is 1.
          logger.Verbose("Will inspect {0} {1}: {2}", result.Count, result.CountIs(1) ? "project" : "projects",
            result.AggregateString("; ", (sb, element) => sb.Append(element.Name)));
        }
      }

      logger.Verbose("Inspection scope collected");
      return result;
    }

    private static IEnumerable<IProjectFile> CollectFilesToInspect(ISolution solution,
                                                                   IEnumerable<IProjectModelElement> scope,
                                                                   ILogger logger)
    {
      var manager = DaemonExcludedFilesManager.GetInstance(solution);
      // The visitor keeps only files the excluded-files manager does not mark to skip.
      var visitor = new CollectFilesForSolutionAnalysisVisitor(file => !manager.IsToSkip(file));

      logger.Verbose("Collecting files in specified projects.");
      // Each scope element, whether the solution or a project, accepts the same visitor, so files
      // from all elements accumulate in visitor.Files.
      foreach (var element in scope)
        element.Accept(visitor);

      return visitor.Files;
    }

    private static void ExecuteWithWriteLock(string name, IShellLocks shellLocks, Action action)
    {
      // The write lock is taken inside the reentrancy guard, matching how OpenSolution runs under
      // that guard.
      shellLocks.ReentrancyGuard.Execute(name, () => shellLocks.ExecuteWithWriteLock(action));
    }

    private static bool Match([NotNull] string name, [NotNull] string wildcard)
    {
      // Every "*" becomes ".*" and the rest is matched as written. The pattern is anchored, so
      // "Core*" matches "Core.Tests" but not "MyCore.Tests".
      return Regex.IsMatch(name, "^" + Regex.Escape(wildcard).Replace(Regex.Escape(PROJECT_NAME_WILDCARD_CHAR), ".*") + "$");
    }
  }
}
