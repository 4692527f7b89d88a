/*
 * Runs code inspections over a set of project files and writes the issues found to a report file.
 * Run reads the solution's analysis-scope setting and picks one of two paths. When the scope is
 * whole-solution, it first loads the solution analysis service and analyzes all of its files under
 * a read lock, then collects each file's stored issues plus global warnings. Otherwise it runs a
 * fresh inspection daemon on each file. Either way, issue collection runs on a worker thread tied
 * to the runner's lifetime while the calling thread pumps dispatcher messages until that thread
 * shuts down, and then the report is written under a read lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.Common.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Daemon.Impl;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.FileImages;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer;
using JetBrains.ReSharper.Daemon.UsageChecking;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.Threading;
using JetBrains.UI.Application.Progress;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.InspectCode {
  [SolutionComponent]
  public class InspectCodeRunner {
    private readonly Lifetime myLifetime;
    private readonly FileSystemPath myStartupDirectory;
    private readonly ISolution mySolution;
    private readonly IShellLocks myShellLocks;
    private readonly ISettingsStore mySettings;
    private readonly WorkerThreadShop myWorkerThreadShop;
    private readonly IToolLogger myLogger;
    private readonly ITaskExecutorFactory myTaskExecutorFactory;
    private readonly SolutionAnalysisService myAnalysisService;
    private readonly SolutionAnalysisManager myAnalysisManager;
    private readonly IssuesReportWriter myReportWriter;
    private readonly DaemonImpl myDaemon;
    private readonly UsageCheckingServiceManager myUsageCheckingServiceManager;
    private readonly FileImagesManager myFileImagesManager;

    public InspectCodeRunner(Lifetime lifetime, ICommandLine commandLine, ISolution solution,
      IShellLocks shellLocks, ISettingsStore settings, WorkerThreadShop workerThreadShop, IToolLogger logger,
      ITaskExecutorFactory taskExecutorFactory, SolutionAnalysisService analysisService, SolutionAnalysisManager analysisManager,
      IssuesReportWriter reportWriter, DaemonImpl daemon, UsageCheckingServiceManager usageCheckingServiceManager, FileImagesManager fileImagesManager) {
      myLifetime = lifetime;
      myStartupDirectory = commandLine.StartupDirectory;
      mySolution = solution;
      myShellLocks = shellLocks;
      mySettings = settings;
      myWorkerThreadShop = workerThreadShop;
      myLogger = logger;
      myTaskExecutorFactory = taskExecutorFactory;
      myAnalysisService = analysisService;
      myAnalysisManager = analysisManager;
      myReportWriter = reportWriter;
      myDaemon = daemon;
      myUsageCheckingServiceManager = usageCheckingServiceManager;
      myFileImagesManager = fileImagesManager;
    }

    public void Run([NotNull] IEnumerable<IProjectModelElement> inspectScope, [NotNull] IProjectFile[] files, [NotNull] FileSystemPath outputFile) {
      // swea is true only when AnalysisEnabled, read in the solution's settings context, equals
      // WHOLE_SOLUTION; any other scope, such as VISIBLE_FILES written by
      // InspectCodeCmdSettingsInstaller, takes the per-file path.
      bool swea = mySettings.BindToContextTransient(ContextRange.Smart(mySolution.ToDataContext()), BindToContextFlags.Normal).GetValue(HighlightingSettingsAccessor.AnalysisEnabled) == AnalysisScope.WHOLE_SOLUTION;

      JetDispatcher.PumpMessagesOnce(); // let the debugger to break if needed
      if (swea) {
        myLogger.Info("Solution-wide analysis is ENABLED");
        ExecuteSWEA();
      } else {
        myLogger.Info("Solution-wide analysis is DISABLED");
      }

      // The whole-solution collector reads results that ExecuteSWEA stored, so ExecuteSWEA must
      // finish before it runs; the other collector inspects each file itself and needs no prior
      // analysis.
      ICollection<IIssue> issues = swea ? RunFindCodeIssues(files) : RunInspectionsInSeparateThread(files);
      WriteIssuesToFile(inspectScope, outputFile, issues);
    }

    private void WriteIssuesToFile(IEnumerable<IProjectModelElement> inspectScope, FileSystemPath outputFile, ICollection<IIssue> issues) {
      myLogger.Debug("Writing inspection report to {0}", outputFile);
      // Only issues with severity above HINT reach the report, and the list is materialized before
      // writing; the writer also gets the startup directory and the inspect scope, all while the
      // read lock is held.
      myShellLocks.ReentrancyGuard.Execute("InspectCodeRunner.ExecuteSWEA", () => myShellLocks.ExecuteWithReadLock(
        () => outputFile.WriteStream(stream => myReportWriter.WriteReport(NullProgressIndicator.Instance, stream,
          myStartupDirectory, inspectScope,
          issues.Where(x => x.GetSeverity() > Severity.HINT).ToList()))
      ));
      myLogger.Info("Inspection report was written to {0}", outputFile);
    }

    /// <summary>
    /// The service is loaded inside the reentrancy guard. The result of Load is only logged, so
    /// analysis continues even when it returns false. A non-cancelable task then runs the analysis
    /// under a read lock.
    /// </summary>
    private void ExecuteSWEA() {
      myShellLocks.ReentrancyGuard.Execute("InspectCodeRunner.ExecuteSWEA", () => {
        myLogger.Debug("Starting SWEA");
        if (!myAnalysisService.Loaded) {
          myLogger.Debug("Analysis service was not loaded. Let's do it now!");
          bool serviceLoaded = myAnalysisService.Load();
          myLogger.Debug("Analysis service {0}", serviceLoaded ? "loaded" : "NOT loaded");
        }
      });
      JetDispatcher.PumpMessagesOnce();
      myTaskExecutorFactory.CreateExecutor().ExecuteTask("Running Solution-wide analysis", TaskCancelable.No, progress => myShellLocks.ReentrancyGuard.Execute("InspectCodeRunner.ExecuteSWEA", () => {
        using (myShellLocks.UsingReadLock()) {
          ExecuteSWEAUnderProgress(progress);
        }
      }));
    }

    private void ExecuteSWEAUnderProgress(IProgressIndicator progress) {
      // Progress totals 11 units: 1 for loading the file images cache and 10 for the sub-progress
      // that covers analysis of every file.
      progress.Start(11);
      progress.CurrentItemText = "Loading caches";
      myLogger.Debug("Initializing FileImagesCache");
      var cacheInitResult = myAnalysisService.InitializeFileImagesCache();
      myLogger.Debug("FileImagesCache initialization result - {0}", cacheInitResult);
      progress.Advance(1);

      // The daemon's interrupt flag is cleared for the analysis, and the previous value is
      // restored in finally, so it comes back even if analysis throws.
      bool oldInterruptFlag = myDaemon.InterruptFlag;
      myDaemon.InterruptFlag = false;
      try {
        var subProgress = progress.CreateSubProgress(10);
        
        myLogger.Debug("Analyzing files");
        // The file query runs with NullInterruptable, so it is not interrupted; the result is
        // materialized so that its Count can size the sub-progress.
        var filesToAnalyze = myAnalysisService.GetFilesToAnalyze(NullInterruptable.Instance).AsList();
        subProgress.StartStop(filesToAnalyze.Count, "Analyzing files", () => {
          foreach (var file in filesToAnalyze) {
            subProgress.CurrentItemText = $"Analyzing {file.Name}";
            myAnalysisService.AnalyzeInvisibleFile(file);
            subProgress.Advance();
          }
        });
      } finally {
        myDaemon.InterruptFlag = oldInterruptFlag;
      }
      myLogger.Debug("All files analyzed");

      // AllFilesAnalyzed is called only after the loop has gone through every file and the
      // interrupt flag has been restored.
      myAnalysisService.AllFilesAnalyzed();
      progress.Stop();
    }

    /// <summary>
    /// BeginInvokeShutdown is queued after the inspection work, so IsShutDown turns true only once
    /// the issues have been added. The calling thread pumps the dispatcher with no time limit until
    /// then, and it reads the list only after that wait.
    /// </summary>
    private ICollection<IIssue> RunInspectionsInSeparateThread(IEnumerable<IProjectFile> files) {
      var issues = new List<IIssue>();
      var runInspectionThread = myWorkerThreadShop.Create(myLifetime,"RunInspection");
      runInspectionThread.BeginInvoke("RunInspection",()=> issues.AddRange(RunInspections(files)));
      runInspectionThread.BeginInvokeShutdown();

      myLogger.Debug("Waiting for inspections execution to complete");
      JetDispatcher.Run(() => !runInspectionThread.IsShutDown, TimeSpan.MaxValue, true);
      myLogger.Debug("Inspections execution completed");
      return issues;
    }

    /// <summary>
    /// Runs on its own worker thread, and the calling thread waits for it the same way as
    /// RunInspectionsInSeparateThread. For each file, under a read lock, it adds the issues held in
    /// the solution analysis manager's issue set. For files that qualify for global analysis, it
    /// also adds global warnings from the usage checker.
    /// </summary>
    private ICollection<IIssue> RunFindCodeIssues(IProjectFile[] files) {
      var issues = new List<IIssue>();
      var runInspectionThread = myWorkerThreadShop.Create(myLifetime, "RunFindCodeIssues");

      JetDispatcher.PumpMessagesOnce(); // let the debugger to break if needed

      runInspectionThread.BeginInvoke("RunFindCodeIssues", () => {
        var solutionAnalysisManager = mySolution.GetComponent<SolutionAnalysisManager>();
        var usageChecker = mySolution.GetComponent<SolutionAnalysisService>().UsageChecker;

        myTaskExecutorFactory.CreateExecutor().ExecuteTask("Running Find Code Issues", TaskCancelable.No,
          progress => {
            using (ReadLockCookie.Create()) {
              // The files become an array so that its Length can size the progress, for example 25
              // files give 25 Advance steps.
              var allFiles = files.AsArray();
              progress.StartStop(allFiles.Length, "Running inspections",
                () => {
                  foreach (var file in allFiles) {
                    progress.CurrentItemText = $"Inspecting {file.Name}";

                    CollectInspectionResults.CollectIssuesFromSolutionAnalysis(solutionAnalysisManager, solutionAnalysisManager.IssueSet, file,
                        pointer => issues.Add(pointer));
                    // Global warnings are produced only for files that IsFileForGlobalAnalysis
                    // accepts; other files contribute only their stored solution-analysis issues.
                    if (CollectInspectionResults.IsFileForGlobalAnalysis(file)) {
                      CollectInspectionResults.RunGlobalWarningsDaemon(NullProgressIndicator.Instance, file, usageChecker,
                        pointer => issues.Add(pointer));
                    }

                    progress.Advance();
                  }
                });
            }
          });
      });
      runInspectionThread.BeginInvokeShutdown();

      JetDispatcher.Run(() => !runInspectionThread.IsShutDown, TimeSpan.MaxValue, true);
      return issues;
    }

    /// <summary>
    /// Issues are gathered into a list through a consumer, and a non-cancelable task does the work;
    /// the list is returned once ExecuteTask comes back.
    /// </summary>
    private IEnumerable<IIssue> RunInspections(IEnumerable<IProjectFile> files) {
      var result = new List<IIssue>();
      Action<IssuePointer> issueConsumer =
        issue => {
          // The consumer locks the list itself before each Add, so reports from any thread are
          // added one at a time.
          lock (result) {
            result.Add(issue);
          }
        };

      myTaskExecutorFactory.CreateExecutor().ExecuteTask("Running inspections", TaskCancelable.No,
        progress => RunInspectionsUnderProgress(files, progress, issueConsumer));
      return result;
    }

    /// <summary>
    /// The daemon stays suspended for the whole run and is released when the using block ends; the
    /// interrupt flag is cleared before the read lock is taken for the inspection pass.
    /// </summary>
    private void RunInspectionsUnderProgress(IEnumerable<IProjectFile> files, IProgressIndicator progress, Action<IssuePointer> issueConsumer) {
      using (myDaemon.Suspend()) {
        using (WriteLockCookie.Create()) {
        }
        myDaemon.InterruptFlag = false; //allow inspections to work 
        using (ReadLockCookie.Create()) {
          progress.StartStop(2, "Running inspections", () => {
            RunInspections(files.AsArray(), issueConsumer, progress.CreateSubProgress());
          });
        }
      }
    }

    private void RunInspections(IEnumerable<IProjectFile> files, Action<IssuePointer> issueConsumer,
      IProgressIndicator progress) {
      // Project files with no source file are dropped before counting, so the progress total
      // equals the number of files actually inspected.
      var sourceFiles = files.Select(file => file.ToSourceFile()).WhereNotNull().AsArray();

      progress.StartStop(sourceFiles.Length, "Running inspections", () => {
        foreach (var sourceFile in sourceFiles) {
          progress.CurrentItemText = $"Inspecting {sourceFile.DisplayName}";
          // A new InspectCodeDaemon is built for each source file and runs SOLUTION_ANALYSIS
          // highlighting, passing every issue it finds to issueConsumer.
          var daemon = new InspectCodeDaemon(myAnalysisManager, mySettings, sourceFile, myFileImagesManager);
          daemon.DoHighlighting(DaemonProcessKind.SOLUTION_ANALYSIS, issueConsumer);
          progress.Advance();
        }
      });
    }

    private void RunGlobalWarningInspections(IEnumerable<IProjectFile> files, Action<IssuePointer> issueConsumer,
      IProgressIndicator progress) {
      var globalUsageChecker = myAnalysisService.UsageChecker;
      var sourceFiles =
        files.Where(GlobalAnalysisFileFilter).Select(file => file.ToSourceFile()).WhereNotNull().AsArray();
      progress.StartStop(sourceFiles.Length, "Collecting global warnings", () => {
        foreach (var sourceFile in sourceFiles) {
          progress.CurrentItemText = $"Analyzing {sourceFile.DisplayName}";
          
          var daemon = new InspectCodeDaemon(myAnalysisManager, mySettings, sourceFile, myFileImagesManager);
          daemon.CustomData.PutData(SolutionAnalysisService.UsageCheckerInDaemonProcessKey, globalUsageChecker);
          daemon.DoHighlighting(DaemonProcessKind.GLOBAL_WARNINGS, issueConsumer);
          progress.Advance();
        }
      });
    }

    /// <summary>
    /// Accepts a file only if it is valid, has a source file, and at least one of that file's
    /// languages has a usage-checking service that supports unused declarations for it.
    /// </summary>
    private bool GlobalAnalysisFileFilter(IProjectFile file) {
      if (!file.IsValid()) return false;
      var sourceFile = file.ToSourceFile();
      return sourceFile != null &&
        sourceFile.GetLanguages().Any(lang =>
          myUsageCheckingServiceManager.GetService(lang).GetUnusedDeclarationsSupported(sourceFile));
    }

  }
}
