/*
 * Runs code inspections over a set of project files and sends every issue found to output
 * consumers built for each requested format. Run reads the solution's analysis scope and picks one
 * of two paths. When solution-wide analysis is on, ExecuteSWEA loads and runs that analysis first,
 * then RunFindCodeIssues gathers issues per file. Otherwise RunInspectionsInSeparateThread runs a
 * daemon on each file. Both paths do their work on a worker thread while the calling thread pumps
 * dispatcher messages, hold a read lock, and cap parallel file jobs through barriers from
 * CreateTaskBarrier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.Progress;
using JetBrains.Application.UI.Progress.UITasks;
using JetBrains.Application.UI.Progress.UITasks.UIProgressQueue2;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Daemon.Impl;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.FileImages;
using JetBrains.ReSharper.Daemon.UsageChecking;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Threading.Tasks;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
    /// <summary>
    /// Registered as a solution component, so the container supplies every constructor argument and
    /// the instance is tied to the solution.
    /// </summary>
    [SolutionComponent]
    public class InspectCodeRunner
    {
        /// <summary>
        /// Lifetime under which the worker threads are created and to which the analysis cookie in
        /// Run is attached.
        /// </summary>
        private readonly Lifetime myLifetime;
        private readonly ISolution mySolution;
        private readonly IShellLocks myShellLocks;
        private readonly ISettingsStore mySettings;
        private readonly WorkerThreadShop myWorkerThreadShop;
        private readonly ILogger myLogger;
        private readonly UITaskExecutor myTaskExecutor;
        private readonly SolutionAnalysisService myAnalysisService;
        private readonly Settings.IInspectCodeSettings myInspectCodeSettings;
        private readonly DaemonImpl myDaemon;
        private readonly UsageCheckingServiceManager myUsageCheckingServiceManager;
        private readonly FileImages myFileImages;
        /// <summary>
        /// Each factory may return null for a format or scope it does not handle. Run drops those
        /// nulls, so only factories that accept an output contribute a consumer.
        /// </summary>
        private readonly IEnumerable<IInspectCodeConsumerFactory> myInspectCodeConsumerFactories;
        private readonly IssueClasses myIssueClasses;

        public InspectCodeRunner(Lifetime lifetime, ISolution solution, IShellLocks shellLocks, ISettingsStore settings,
                                 WorkerThreadShop workerThreadShop, ILogger logger, UITaskExecutor taskExecutor,
                                 SolutionAnalysisService analysisService, Settings.IInspectCodeSettings inspectCodeSettings,
                                 DaemonImpl daemon, UsageCheckingServiceManager usageCheckingServiceManager,
                                 FileImages fileImages, IEnumerable<IInspectCodeConsumerFactory> inspectCodeConsumerFactories,
                                 IssueClasses issueClasses)
        {
            myLifetime = lifetime;
            mySolution = solution;
            myShellLocks = shellLocks;
            mySettings = settings;
            myWorkerThreadShop = workerThreadShop;
            myLogger = logger;
            myTaskExecutor = taskExecutor;
            myAnalysisService = analysisService;
            myInspectCodeSettings = inspectCodeSettings;
            myDaemon = daemon;
            myUsageCheckingServiceManager = usageCheckingServiceManager;
            myFileImages = fileImages;
            myInspectCodeConsumerFactories = inspectCodeConsumerFactories;
            myIssueClasses = issueClasses;
        }

        /// <summary>
        /// Returns false right away when no consumer can be built. Otherwise returns true only if
        /// every stage that ran reports completion. Issues reach the outputs through one aggregate
        /// consumer that is disposed when the method returns.
        /// </summary>
        public bool Run([NotNull] IEnumerable<IProjectModelElement> inspectScope, [NotNull] IProjectFile[] files,
                               IEnumerable<(Settings.InspectCodeOutputFormat format, FileSystemPath outputFile)> outputs, bool useAbsolutePaths)
        {
            // Solution-wide analysis is used only when the setting resolved for this solution's
            // context is SOLUTION; PROJECT and NONE take the plain inspection path.
            var isSWEAEnabled =
                mySettings.BindToContextTransient(ContextRange.Smart(mySolution.ToDataContext()))
                          .GetValue((HighlightingSettings s) => s.AnalysisEnabled) == AnalysisScope.SOLUTION;

            // Handles messages already queued on the dispatcher once before consumers are created
            // and any analysis starts.
            JetDispatcher.PumpMessagesOnce();

            // Every output is offered to every factory. For example, two outputs and three
            // factories make six CreateConsumer calls, and only the non-null results are kept.
            var consumers = outputs.SelectMany(output => myInspectCodeConsumerFactories.SelectNotNull(e => e.CreateConsumer(inspectScope, output.format, useAbsolutePaths, output.outputFile))).ToList();
            // Without a consumer no result could be written, so the run stops here before any
            // analysis starts.
            if (consumers.IsEmpty())
            {
                myLogger.ErrorOuterWorld("Output file is not specified.");
                return false;
            }

            // Stays null when solution-wide analysis is off; the SWEA branch below reads a null as
            // false.
            bool? executeSweaResult = null;
            if (isSWEAEnabled)
            {
                myLogger.Verbose("Solution-wide analysis is ENABLED");
                // The cookie is released only when myLifetime terminates, so analysis stays
                // requested for the rest of this component's life and not just for this call.
                myLifetime.OnTermination(myAnalysisService.RunAnalysisCookie());
                executeSweaResult = ExecuteSWEA();
            }
            else
            {
                myLogger.Info("Solution-wide analysis is DISABLED");
            }

            // MinSeverity is passed to the aggregate consumer. The using block disposes it after
            // either path returns, including when a path throws.
            using (var issueConsumer = new AggregateInspectCodeConsumer(consumers, myInspectCodeSettings.MinSeverity))
            {
                Action<IIssue> consumer = issueConsumer.Consume;
                if (isSWEAEnabled)
                    return new[] { RunFindCodeIssues(files, consumer), executeSweaResult ?? false }.All(FuncEx.Identity);

                return RunInspectionsInSeparateThread(files, consumer);
            }
        }

        /// <summary>
        /// The barrier is bound to the solution's lifetime. A positive ParallelJobs value caps
        /// concurrent jobs; for example, 4 allows at most four files at once. Zero or a negative
        /// value leaves the barrier's own limit in place.
        /// </summary>
        private ITaskBarrier CreateTaskBarrier()
        {
            var result = mySolution.Locks.Tasks.CreateBarrier(mySolution.GetLifetime());
            return myInspectCodeSettings.ParallelJobs > 0
                ? result.RestrictConcurrentTaskCount(myInspectCodeSettings.ParallelJobs)
                : result;
        }

        /// <summary>
        /// Works in three guarded steps: load the analysis service if it is not loaded yet, run the
        /// analysis as a single-threaded non-cancelable task under a read lock, then sync the
        /// highlighting results map. Returns whether the task step completed.
        /// </summary>
        private bool ExecuteSWEA()
        {
            myShellLocks.ReentrancyGuard.Execute("InspectCodeRunner.ExecuteSWEA", () =>
            {
                myLogger.Verbose("Starting SWEA");

                // Loading happens only when the service reports it is not loaded. A failed load is
                // logged, but analysis is still attempted below.
                if (!myAnalysisService.Loaded)
                {
                    myLogger.Verbose("Analysis service was not loaded. Let's do it now!");
                    var analysisServiceLoaded = myAnalysisService.Load();
                    myLogger.Verbose("Analysis service {0}", analysisServiceLoaded ? "loaded" : "NOT loaded");
                }
            });

            JetDispatcher.PumpMessagesOnce();

            var sweaFinished = false;
            // The inner lambda sets sweaFinished to the reentrancy guard's result. ExecuteTask is
            // evaluated before the right side of the AND, so the value is true only when the task
            // reports success and the guarded body returned true.
            sweaFinished = myTaskExecutor.SingleThreaded.ExecuteTask("Running Solution-wide analysis", TaskCancelable.No, progress =>
            {
                sweaFinished = myShellLocks.ReentrancyGuard.Execute("InspectCodeRunner.ExecuteSWEA", progress, indicator =>
                {
                    using (myShellLocks.UsingReadLock())
                        ExecuteSWEAUnderProgress(indicator);
                    return true;
                });
            }) && sweaFinished;

            // Runs only after the analysis task has returned, under a read lock, so the results
            // map is updated from the completed analysis.
            myShellLocks.ReentrancyGuard.Execute("HighlightingResultsMap().SyncUpdate", () =>
            {
                using (myShellLocks.UsingReadLock())
                {
                    mySolution.GetComponent<HighlightingResultsMap>().SyncUpdate();
                }
            });

            return sweaFinished;
        }

        /// <summary>
        /// The indicator is started with 10 units, and all 10 go to the sub-progress that counts
        /// files. So the whole bar tracks the file loop, and the time spent listing files is not
        /// counted.
        /// </summary>
        private void ExecuteSWEAUnderProgress(IProgressIndicator progress)
        {
            progress.Start(10);

            var subProgress = progress.CreateSubProgress(10);

            myLogger.Verbose("Analyzing files");
            // Files are sorted case-insensitively by persistent ID, so the order of analysis does
            // not depend on how the service lists them. The listing can be interrupted through the
            // outer progress indicator.
            var filesToAnalyze = myAnalysisService.GetFilesToAnalyze(new InterruptableOnProgress(progress))
                .OrderBy(s => s.GetPersistentID(), StringComparer.OrdinalIgnoreCase).ToIList();

            subProgress.StartStop(filesToAnalyze.Count, "Analyzing files", () =>
            {
                using (CreateTaskBarrier())
                {
                    foreach (var file in filesToAnalyze)
                    {
                        // Each file is analyzed with its own resolve context set as the
                        // compilation context, and the cookie is disposed before the next file.
                        using (CompilationContextCookie.GetOrCreate(file.ResolveContext))
                        {
                            subProgress.CurrentItemText = "Analyzing " + file.Name;
                            myAnalysisService.AnalyzeInvisibleFile(file);
                            subProgress.Advance();
                        }
                    }
                }
            });

            myLogger.Verbose("All files analyzed");
            // Called once, after every file in the list has been passed to AnalyzeInvisibleFile.
            myAnalysisService.AllFilesAnalyzed();

            progress.Stop();
        }

        /// <summary>
        /// Starts a worker thread that runs the inspections and then requests its own shutdown.
        /// Meanwhile the calling thread runs the dispatcher until that thread is shut down.
        /// finished is written on the worker and read only after the dispatcher loop ends.
        /// </summary>
        private bool RunInspectionsInSeparateThread(ICollection<IProjectFile> files, Action<IIssue> issueConsumer)
        {
            var finished = false;
            var runInspectionThread = myWorkerThreadShop.Create(myLifetime, "RunInspection");
            runInspectionThread.BeginInvoke("RunInspection", () =>
            {
                finished = RunInspections(files, issueConsumer);
                runInspectionThread.BeginInvokeShutdown();
            });

            myLogger.Verbose("Waiting for inspections execution to complete");
            JetDispatcher.Run(() => !runInspectionThread.IsShutDown);
            myLogger.Verbose("Inspections execution completed");

            return finished;
        }

        /// <summary>
        /// Uses the same worker-thread and dispatcher-loop pattern as
        /// RunInspectionsInSeparateThread. For each file with a source file, issues come from the
        /// stored solution-analysis issue set when the daemon policy enables SWA for that file, and
        /// from a fresh daemon pass otherwise. Files that qualify for global analysis also get the
        /// global-warnings daemon.
        /// </summary>
        private bool RunFindCodeIssues(IProjectFile[] projectFiles, Action<IIssue> issueConsumer)
        {
            var runInspectionThread = myWorkerThreadShop.Create(myLifetime, "RunFindCodeIssues");
            JetDispatcher.PumpMessagesOnce();

            // The manager, policy and usage checker are fetched here on the calling thread and
            // then captured by the jobs that run on the worker.
            var solutionAnalysisManager = SolutionAnalysisManager.GetInstance(mySolution).NotNull();
            var daemonEnablePolicy = mySolution.GetComponent<DaemonEnablePolicy>();
            var usageChecker = myAnalysisService.UsageChecker;

            var finished = false;
            runInspectionThread.BeginInvoke(nameof(RunFindCodeIssues), () =>
            {
                finished = myTaskExecutor.SingleThreaded.ExecuteTask("Running Find Code Issues", TaskCancelable.No, progress =>
                {
                    using (myShellLocks.UsingReadLock())
                    {
                        progress.StartStop(projectFiles.Length, "Running inspections", () =>
                        {
                            using (var barrier = CreateTaskBarrier())
                            {
                                foreach (var projectFile in projectFiles)
                                {
                                    barrier.EnqueueJob(() =>
                                        {
                                            // Project files that have no source file produce no
                                            // issues but still advance the progress.
                                            var sourceFile = projectFile.ToSourceFile();
                                            if (sourceFile != null)
                                            {
                                                using (CompilationContextCookie.GetOrCreate(sourceFile.ResolveContext))
                                                {
                                                    progress.CurrentItemText = "Inspecting " + projectFile.Name;

                                                    // The choice is made per file, so one run can mix
                                                    // issues from stored analysis results with issues
                                                    // from daemon passes.
                                                    if (daemonEnablePolicy.IsSwaEnabled(sourceFile))
                                                    {
                                                        CollectInspectionResults.CollectIssuesFromSolutionAnalysis(solutionAnalysisManager,
                                                            solutionAnalysisManager.IssueSet, sourceFile, issueConsumer);
                                                    }
                                                    else
                                                    {
                                                        new InspectCodeDaemon(myIssueClasses, sourceFile, myFileImages).DoHighlighting(
                                                            DaemonProcessKind.VISIBLE_DOCUMENT, issueConsumer);
                                                    }

                                                    if (CollectInspectionResults.IsFileForGlobalAnalysis(sourceFile))
                                                    {
                                                        // Global warnings use the usage checker of the
                                                        // solution analysis service and report to a null
                                                        // progress indicator, so they do not move the
                                                        // visible progress bar.
                                                        CollectInspectionResults.RunGlobalWarningsDaemon(mySolution, NullProgressIndicator.Create(),
                                                            sourceFile, usageChecker, issueConsumer);
                                                    }
                                                }
                                            }

                                            // Called outside the null check, so the progress
                                            // reaches projectFiles.Length even when some files
                                            // have no source file.
                                            progress.Advance();
                                        }
                                    );
                                }
                            }
                        });
                    }
                });

                runInspectionThread.BeginInvokeShutdown();
            });

            JetDispatcher.Run(() => !runInspectionThread.IsShutDown);

            return finished;
        }

        /// <summary>
        /// Returns the task executor's result for a non-cancelable single-threaded task that wraps
        /// the work below.
        /// </summary>
        private bool RunInspections(ICollection<IProjectFile> files, Action<IIssue> issueConsumer)
        {
            return myTaskExecutor.SingleThreaded.ExecuteTask("Running inspections", TaskCancelable.No, progress =>
            {
                RunInspectionsUnderProgress(files, progress, issueConsumer);
            });
        }

        /// <summary>
        /// The regular daemon stays suspended and a read lock is held for the whole run. Both are
        /// released when the block ends. The progress is started with 2 units, and only one of them
        /// is handed to the inspection sub-progress.
        /// </summary>
        private void RunInspectionsUnderProgress(ICollection<IProjectFile> projectFiles, IProgressIndicator progress, Action<IIssue> issueConsumer)
        {
            using (myDaemon.Suspend())
            using (myShellLocks.UsingReadLock())
            {
                progress.StartStop(2, "Running inspections", () => { RunInspections(projectFiles, issueConsumer, progress.CreateSubProgress(1)); });
            }
        }

        private void RunInspections(ICollection<IProjectFile> files, Action<IIssue> issueConsumer, IProgressIndicator progress)
        {
            // Files without a source file are dropped before counting, so sourceFiles.Length
            // equals the number of Advance calls the jobs make.
            var sourceFiles = files.Select(file => file.ToSourceFile()).WhereNotNull().AsArray();
            progress.StartStop(sourceFiles.Length, "Running inspections", () =>
                                                                            {
                                                                                using (var barrier = CreateTaskBarrier())
                                                                                {
                                                                                    // Each file becomes one barrier job, so the jobs
                                                                                    // update CurrentItemText and Advance concurrently,
                                                                                    // up to the limit set by ParallelJobs.
                                                                                    foreach (var sourceFile in sourceFiles)
                                                                                        barrier.EnqueueJob(() =>
                                                                                                           {
                                                                                                               progress.CurrentItemText =
                                                                                                                   "Inspecting " + sourceFile.DisplayName;

                                                                                                               new InspectCodeDaemon(myIssueClasses, sourceFile, myFileImages).DoHighlighting(
                                                                                                                   DaemonProcessKind.VISIBLE_DOCUMENT, issueConsumer);
                                                                                                               progress.Advance();
                                                                                                           });
                                                                                }
                                                                            });
        }

        /// <summary>
        /// Runs the daemon in GLOBAL_WARNINGS mode one file at a time, with no barrier. The
        /// solution analysis usage checker is stored in each daemon's custom data under the key the
        /// daemon process reads.
        /// </summary>
        private void RunGlobalWarningInspections(IEnumerable<IProjectFile> files, Action<IIssue> issueConsumer, IProgressIndicator progress)
        {
            var globalUsageChecker = myAnalysisService.UsageChecker;
            // The filter runs before conversion, so only valid files whose languages support
            // unused-declaration checks are counted and analyzed.
            var sourceFiles = files.Where(GlobalAnalysisFileFilter).Select(file => file.ToSourceFile()).WhereNotNull().AsArray();
            progress.StartStop(sourceFiles.Length, "Collecting global warnings", () =>
                {
                    foreach (var sourceFile in sourceFiles)
                    {
                        progress.CurrentItemText = "Analyzing " + sourceFile.DisplayName;
                        var inspectCodeDaemon = new InspectCodeDaemon(myIssueClasses, sourceFile, myFileImages);
                        inspectCodeDaemon.CustomData.PutData(SolutionAnalysisService.UsageCheckerInDaemonProcessKey, globalUsageChecker);
                        inspectCodeDaemon.DoHighlighting(DaemonProcessKind.GLOBAL_WARNINGS, issueConsumer);
                        progress.Advance();
                    }
                }
            );
        }

        /// <summary>
        /// An invalid project file or one without a source file is rejected. Otherwise a file
        /// passes if at least one of its languages has a usage-checking service that supports
        /// unused declarations for it.
        /// </summary>
        private bool GlobalAnalysisFileFilter(IProjectFile file)
        {
            if (!file.IsValid())
                return false;

            var sourceFile = file.ToSourceFile();
            return sourceFile != null && sourceFile.GetLanguages().Any(lang => myUsageCheckingServiceManager.GetService(lang)
                                                                                                           .GetUnusedDeclarationsSupported(sourceFile));
        }
    }
}
