/*
 * Runs the whole command-line inspection and turns it into an exit code. Main checks the output
 * file, arguments and settings, waits for initialization by pumping the dispatcher, then either
 * writes an issue-types report or opens the solution. With the solution open it pauses the file
 * system tracker, waits for sync points around a commit of all documents, logs unexpected
 * write-lock requests, gathers the project scope and files, and hands them to InspectCodeRunner. A
 * finally block undoes those changes and closes the solution.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.SynchronizationPoint;
using JetBrains.Application.Threading;
using JetBrains.Application.platforms;
using JetBrains.Application.changes;
using JetBrains.CommandLine.InspectCode.Unattended;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl.Sdk;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost.Impl;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.GeneratedCode;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.Threading;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Console
{
  public class InspectCodeProductMain
  {
    /// <summary>
    /// Every exit is an ExitCodes value cast to int; CannotInspectSpecifiedFiles is used only for
    /// an empty scope or file list, most other failures give CriticalError.
    /// </summary>
    [PublicStaticIntMain]
    public static int Main(Lifetime lifetime, IThreading invocator,
        IComponentContainer container,
        IShellLocks shellLocks,
        ILogger logger,
        IInspectCodeSettings settings,
        IProductCommandLineArguments argumentsRaw)
    {
      // do not start actions if file for dump already not available
      var outputFile = settings.OutputFile;
      // Checked before any component is resolved, so a bad output path fails with CriticalError
      // without opening a solution.
      if (!outputFile.CanDumpToFile(logger))
        return (int) ExitCodes.CriticalError;

      // Debug mode only adds logging: platform and SDK manager dumps go through string writers
      // into the log, then the serialized raw arguments, and the run continues.
      if (settings.Debug)
      {
        logger.Info("Dump platforms");
        var platformsDump = new StringWriter();
        GetComponent<PlatformManager>(invocator, container).Dump(platformsDump);
        logger.Info(platformsDump.ToString());

        logger.Info("Dump SDK manager");
        var sdkManagerDump = new StringWriter();
        GetComponent<ISdkManager>(invocator, container).Dump(sdkManagerDump);
        logger.Info(sdkManagerDump.ToString());

        logger.Info("Running with options");
        logger.Info(argumentsRaw.Serialize());
      }

      // If the cast yields null the switch is skipped; a request already handled while parsing
      // ends with Success, a parse error with CriticalError, other results fall through.
      var arguments = argumentsRaw as IProductCommandLineArguments<ICodeSettingsDataWithExtensions>;
      if (arguments != null)
        switch (arguments.CommandLineResult)
        {
          case ParseCommandLineResult.CommandLineRequestHandled:
            return (int)ExitCodes.Success;

          case ParseCommandLineResult.CommandLineError:
            return (int)ExitCodes.CriticalError;
        }

      string message;
      // IsValid fills message with the reason, which goes to the user-facing error log before the
      // run stops.
      if (!settings.IsValid(out message))
      {
        logger.ErrorOuterWorld(message);
        return (int)ExitCodes.CriticalError;
      }

      // The property starts true and the Wait callback sets it false; JetDispatcher.Run pumps
      // messages until then, with TimeSpan.MaxValue as the limit, so nothing below runs before
      // initialization finishes.
      Property<bool> initializationInProcess = new Property<bool>(lifetime, "InitializationInProcess", true);
      GetComponent<IInitializationStrategy>(invocator, container).Wait(() => initializationInProcess.SetValue(false), lifetime);      
      JetDispatcher.Run(initializationInProcess, TimeSpan.MaxValue, true);

      // Issue-types mode never opens a solution: it uses only the first configured format, writes
      // to the output file when one is set and to Stream.Null otherwise, and returns Success.
      if (settings.DumpIssuesTypes)
      {
        void DumpIssuesTypes(Stream stream)
        {
          GetComponent<InspectCodeIssuesTypesWriter>(invocator, container).WriteIssuesTypesReport(settings.Format.First(), NullProgressIndicator.Create(), stream);
        }

        if (outputFile.IsNullOrEmpty())
          DumpIssuesTypes(Stream.Null);
        else
          outputFile.WriteStream(stream => DumpIssuesTypes(stream));
        return (int) ExitCodes.Success;
      }

      var solution = OpenSolution(settings.SolutionFile, shellLocks, logger, GetComponent<SolutionHostManager>(invocator, container));
      if (solution == null)
        return (int)ExitCodes.CriticalError;

      // The tracker's previous Enabled value is saved so the finally block can restore it after
      // the run.
      JetDispatcher.PumpMessagesOnce();
      var tracker = solution.GetComponent<IFileSystemTracker>();
      var oldTrackerEnabled = tracker.Enabled;
      tracker.Enabled = false;
      
      var synchronizationPoints = solution.GetComponent<SynchronizationPoints>();
      // True while some sync point is still pending, tied to the solution lifetime; this is the
      // condition the dispatcher waits on below.
      var notAllSyncPointsReached = synchronizationPoints.AllSyncPointsReached.Invert(solution.GetLifetime());

      // Pumps once, then runs the dispatcher in one-minute slices until every sync point is
      // reached; it never gives up, and each timed-out slice logs the time spent and the pending
      // reasons before waiting again.
      void WaitForAllSyncPointsReached()
      {
        JetDispatcher.PumpMessagesOnce();
        long start = Stopwatch.GetTimestamp();
        while (!JetDispatcher.Run(notAllSyncPointsReached, TimeSpan.FromMinutes(1), false))
        {
          // Seconds are the timestamp difference over Stopwatch.Frequency; a frequency of
          // 10,000,000 and a difference of 1,800,000,000 ticks give 180 seconds, printed as
          // 00:03:00.
          var spent = TimeSpan.FromSeconds(1.0 * (Stopwatch.GetTimestamp() - start) / Stopwatch.Frequency);
          logger.Warn($"There are not reached sync points after {spent:hh\\:mm\\:ss} timeout: {synchronizationPoints.GetNotReachedSyncPointsReasons()}");
        }
      }

      WaitForAllSyncPointsReached();
      logger.Verbose("Caches are Idle");

      // The commit runs through ExecuteOrQueueReadLock and so may be queued; the second wait below
      // pumps the dispatcher again before files are collected.
      solution.Locks.ExecuteOrQueueReadLock(lifetime, "Inspect code", () =>
                                                                      {
                                                                        var psiServices = solution.GetPsiServices();
                                                                        psiServices.Files.CommitAllDocuments();
                                                                      });

      WaitForAllSyncPointsReached();
      logger.Verbose("Documents are committed");

      #region Logging

      // File changes are buffered in changesLog; the handler takes and clears the buffer inside
      // the same lock and logs it as an error, so each report lists only changes since the
      // previous request.
      var changesLog = new StringBuilder(1024);
      EventHandler<BeforeAcquiringWriteLockEventArgs> beforeWriteLockAcquiringEventHandler = (sender, args) =>
                                                                                             {
                                                                                               string accumulatedChangesLog;
                                                                                               lock (changesLog)
                                                                                               {
                                                                                                 accumulatedChangesLog = changesLog.ToString();
                                                                                                 changesLog.Clear();
                                                                                               }
                                                                                               logger.Error("Asking for writer lock unexpected. File changes: \r\n{0}", accumulatedChangesLog);
                                                                                             };
      // Lives for Main's lifetime and appends one indented line per PsiModuleChange file change,
      // the file name followed by the change type in braces, under the lock the handler drains
      // with.
      solution.GetComponent<ChangeManager>().Changed2.Advise(lifetime,
                                                             evts =>
                                                             {
                                                               foreach (var change in evts.ChangeMap.GetChanges<PsiModuleChange>().SelectMany(evt => evt.FileChanges))
                                                                 lock (changesLog)
                                                                   changesLog.AppendLine($"    {change.Item.Name} {{{change.Type}}}");
                                                             });
      // Attached before the try and detached in the finally block, so it is removed on every exit
      // once the try is entered.
      solution.Locks.ContentModelLocks.BeforeAcquiringWriteLock += beforeWriteLockAcquiringEventHandler;

      #endregion

      try
      {
        if (settings.Debug)
        {
          logger.Info("Dump solution");
          var writer = new StringWriter();
          solution.Locks.ExecuteOrQueueReadLock("Dump solution",
                                                () =>
                                                {
                                                  solution.Dump(writer, DumpFlags.Default | DumpFlags.DumpStr | DumpFlags.DumpAssemblyReferences);
                                                  solution.GetComponent<IAssemblyCollection>().Dump(writer);
                                                  logger.Info(writer.ToString());
                                                });

          logger.Info("Dump psi modules");
          writer = new StringWriter();
          solution.Locks.ExecuteOrQueueReadLock("Dump psi modules",
                                                () =>
                                                {
                                                  solution.GetPsiServices().Modules.Dump(writer, PsiModulesUtil.DumpPsiSourceFile, true, JetPredicate<IPsiModule>.True);
                                                  logger.Info(writer.ToString());
                                                });
        }

        // An empty included-projects setting becomes null, which selects the whole solution; the
        // scope is materialized once so every later check and the runner see the same elements.
        var scope = CollectInspectionsScope(solution, settings.IncludedProjects.IsNotEmpty() ? settings.IncludedProjects : null, logger, shellLocks).AsArray();
        if (scope.IsEmpty())
        {
          logger.ErrorOuterWorld("No items were found to inspect.");
          return (int) ExitCodes.CannotInspectSpecifiedFiles;
        }

        // files is assigned only inside the read-lock action; NotNull checks it was filled before
        // emptiness is tested.
        IProjectFile[] files = null;
        solution.Locks.ExecuteOrQueueReadLock("Collect files...", () => files = CollectFilesToInspect(solution, scope, logger).AsArray());
        if (files.NotNull("files != null").IsEmpty())
        {
          logger.ErrorOuterWorld("No files to inspect were found.");
          return (int)ExitCodes.CannotInspectSpecifiedFiles;
        }

        var inspectCodeRunner = solution.GetComponent<InspectCodeRunner>();
        // The runner gets the scope, the files, each output file with its format, and the
        // absolute-path flag; false maps to CriticalError.
        if (!inspectCodeRunner.Run(scope, files, settings.GetOutputFilesAndFormats(), settings.UseAbsolutePaths))
          return (int)ExitCodes.CriticalError;

        return (int) ExitCodes.Success;
      }
      catch (Exception e)
      {
        // Only the message is logged; the finally block still detaches the handler, restores the
        // tracker and closes the solution.
        logger.Error(e.Message);
        return (int)ExitCodes.CriticalError;
      }
      finally
      {
        {   // remove debug actions
          solution.Locks.ContentModelLocks.BeforeAcquiringWriteLock -= beforeWriteLockAcquiringEventHandler;
        }
        {   // restore file system tracker
          tracker.Enabled = oldTrackerEnabled;
        }

        CloseSolution(solution, logger, container.GetComponent<SolutionHostManager>(), shellLocks);
      }
    }

    /// <summary>
    /// A requested project name containing this character is a pattern; any other name is looked up
    /// as a plain project name.
    /// </summary>
    private const string PROJECT_NAME_WILDCARD_CHAR = "*";

    [CanBeNull]
    static ISolution OpenSolution(FileSystemPath solutionFilePath, IShellLocks shellLocks, ILogger logger, SolutionHostManager solutionHost)
    {
      logger.Verbose("Opening solution {0}", solutionFilePath);
      shellLocks.ReentrancyGuard.Execute("Open solution", () => solutionHost.OpenSolution(solutionFilePath, null));
      var solution = solutionHost.CurrentSolution;
      if (solution == null)
      {
        logger.ErrorOuterWorld("Solution open failed {0}", solutionFilePath);
        return null;
      }

      logger.Verbose("Solution {0} opened", solutionFilePath);
      return solution;
    }

    /// <summary>
    /// The solution lifetime is captured before closing so its Terminated status can still be
    /// logged afterwards; the close runs under a write lock inside the guard, and its result is
    /// only logged.
    /// </summary>
    static void CloseSolution(ISolution solution, ILogger logger, SolutionHostManager solutionHost, IShellLocks shellLocks)
    {
      ExecuteWithWriteLock("InspectCode.CloseSolution", shellLocks, () =>
                                                                    {
                                                                      var solutionSolutionLifetime = solution.SolutionLifetimes.SolutionSolutionLifetime;

                                                                      logger.Verbose("Closing solution...");
                                                                      var flag = solutionHost.CloseSolution();
                                                                      logger.Verbose("Solution closed " + flag);

                                                                      logger.Verbose("Checking solution lifetime status...");
                                                                      logger.Verbose("Solution solution lifetime status: " + (solutionSolutionLifetime.Status == LifetimeStatus.Terminated));
                                                                    });
    }

    /// <summary>
    /// With no names the solution itself is the only element; otherwise plain names are looked up,
    /// missing ones warned about and skipped, and each pattern is tested against every project. The
    /// HashSet keeps one entry when a name and a pattern hit the same project, so Core and Core*
    /// yield Core once.
    /// </summary>
    static IEnumerable<IProjectModelElement> CollectInspectionsScope(ISolution solution, [CanBeNull] string[] specificProjects, ILogger logger, IShellLocks shellLocks)
    {
      HashSet<IProjectModelElement> scope = new HashSet<IProjectModelElement>();
      logger.Verbose("Collecting inspection scope");

      if (specificProjects == null)
      {
        logger.Verbose("Will inspect entire solution");
        scope.Add(solution);
      }
      else
      {
        shellLocks.ExecuteOrQueueReadLock("InspectCode.CollectInspectionsScope", () =>
                                                                                 {
                                                                                   var projects = specificProjects.Where(projectName => !projectName.Contains(PROJECT_NAME_WILDCARD_CHAR)).ToJetHashSet();
                                                                                   var projectNameWildCards = specificProjects.Where(projectName => projectName.Contains(PROJECT_NAME_WILDCARD_CHAR)).ToJetHashSet();

                                                                                   foreach (var projectName in projects)
                                                                                   {
                                                                                     var project = solution.GetProjectByName(projectName);
                                                                                     if (project == null)
                                                                                     {
                                                                                       logger.Warn("Can't find project by name {0}", projectName);
                                                                                       continue;
                                                                                     }
                                                                                     scope.Add(project);
                                                                                   }

                                                                                   foreach (var project in solution.GetAllProjects().Where(project =>
                                                                                                                                           {
                                                                                                                                             return projectNameWildCards.Any(wildcard => Match(project.Name, wildcard));
                                                                                                                                           }))
                                                                                   {
                                                                                     scope.Add(project);
                                                                                   }
                                                                                 });
        // The summary appears only when something was found, with project in the singular for a
        // count of one.
        if (!scope.IsEmpty())
          logger.Verbose("Will inspect {0} {1}: {2}", scope.Count, scope.CountIs(1) ? "project" : "projects", scope.AggregateString("; ", (sb, element) => sb.Append(element.Name)));
      }

      logger.Verbose("Inspection scope collected");

      return scope;
    }

    /// <summary>
    /// One visitor walks every scope element, so files from all selected projects collect in a
    /// single Files result; the predicate drops files the excluded-files manager marks to skip.
    /// </summary>
    static IEnumerable<IProjectFile> CollectFilesToInspect(ISolution solution, IEnumerable<IProjectModelElement> scope, ILogger logger)
    {
      var excludedFilesManager = DaemonExcludedFilesManager.GetInstance(solution);
      var visitor = new CollectFilesForSolutionAnalysisVisitor(file =>
                                                              {
                                                                if (excludedFilesManager.IsToSkip(file))
                                                                  return false;
                                                                return true;
                                                              });
      logger.Verbose("Collecting files in specified projects.");
      foreach (var projectModelElement in scope)
      {
        // ReSharper disable once PossibleNullReferenceException
        projectModelElement.Accept(visitor);
      }
      return visitor.Files;
    }

    static void ExecuteWithWriteLock(string name, IShellLocks shellLocks, Action action)
    {
      // The write lock is taken inside the same reentrancy guard that OpenSolution and
      // GetComponent use.
      shellLocks.ReentrancyGuard.Execute(name, () => shellLocks.ExecuteWithWriteLock(action));
    }

    /// <summary>
    /// Only the star is turned into .*, and the rest is matched as written. The pattern is
    /// anchored to the whole name, so a*b does not match xaxb.
    /// </summary>
    static bool Match([NotNull] string name, [NotNull] string wildcard)
    {
      // Escaping first keeps the dot literal: Tests.* escapes to Tests\.\* and becomes
      // ^Tests\..*$, matching Tests.Unit but not MyTests.Unit; default options make it
      // case-sensitive.
      return Regex.IsMatch(name, "^" + Regex.Escape(wildcard).Replace(Regex.Escape(PROJECT_NAME_WILDCARD_CHAR), ".*") + "$");
    }

    /// <summary>
    /// Resolves the component inside the reentrancy guard and passes it out through the captured
    /// local, which stays default(T) if the action does not run.
    /// </summary>
    static T GetComponent<T>(IThreading invocator, IComponentContainer container)
    {
      T result = default(T);
      invocator.ReentrancyGuard.Execute("GetComponent", () => result = container.GetComponent<T>());
      return result;
    }
  }
}
