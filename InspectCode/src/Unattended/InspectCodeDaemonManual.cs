/*
 * Replaces daemon services with versions for a synchronous, one-shot command-line inspection.
 * InspectCodeDaemonManual never interrupts and ignores editor and document events.
 * InspectCodeDependencyStore keeps its dependency set per thread. InspectCodeDaemonThread runs
 * each daemon job inline on the calling thread and reports itself as the daemon thread. As a
 * result, analysis runs only when the caller drives it.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.changes;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.Transactions;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Interfaces;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Daemon.Impl;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Feature.Services.TextControl;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Dependencies;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.GeneratedCode;
using JetBrains.TextControl;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.Util;
using JetBrains.Util.Logging;

// ReSharper disable ArgumentsStyleNamedExpression

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  /// <summary>
  /// Daemon for a one-shot run: it never interrupts, and editor, document and visibility events
  /// trigger no new highlighting pass.
  /// </summary>
  [SolutionComponent]
  public class InspectCodeDaemonManual : DaemonImpl
  {
    public InspectCodeDaemonManual(ISolution solution, Lifetime lifetime, IPsiServices psiServices, DocumentManager documentManager,
      IShellLocks locks, ITextControlManager textControlManager, InvisibleTextControlsTracker invisibleTextControls, ChangeManager changeManager,
      DaemonStageManager daemonStageManager, HighlightingSettingsManager highlightingSettingsManager, DaemonExcludedFilesManager excludedFilesManager,
      SolutionAnalysisService solutionAnalysisService, IDocumentMarkupManager documentMarkupManager, AsyncCommitService asyncCommitService,
      ISolutionAnalysisIndicator solutionAnalysisIndicator, ISettingsStore settingsStore, IDaemonThread daemonThread, ISolutionLoadTasksScheduler scheduler, DaemonEnablePolicy daemonEnablePolicy,
      SolutionDocumentTransactionManager solutionDocumentTransactionManager, SolutionAnalysisConfiguration solutionAnalysisConfiguration,
      DocumentToProjectFileMappingStorage documentStorage, ProjectContext projectContext,
      ProjectModelUpdateStates projectModelUpdateStates,
      IHighlightingAttributeRegistry registry)
      : base(solution, lifetime, psiServices, documentManager, locks, textControlManager, invisibleTextControls, changeManager,
             daemonStageManager, highlightingSettingsManager, excludedFilesManager, solutionAnalysisService, documentMarkupManager,
             asyncCommitService, solutionAnalysisIndicator, settingsStore, daemonThread, scheduler, daemonEnablePolicy, solutionDocumentTransactionManager,
             solutionAnalysisConfiguration, documentStorage, projectContext, projectModelUpdateStates, registry)
    {
    }

    /// <summary>
    /// Reads always give false and assignments are dropped, so running analysis is never asked to
    /// stop.
    /// </summary>
    public override bool InterruptFlag
    {
      get { return false; }
      // ReSharper disable once ValueParameterNotUsed
      set { }
    }

    /// <summary>
    /// Under mySyncRoot, each tracked process is detached from its document and the list is
    /// emptied; iteration runs over a copy, so the loop is unaffected if removal changes
    /// myDaemonProcesses.
    /// </summary>
    protected override void OnStagesChanged()
    {
      lock (mySyncRoot)
      {
        foreach (var process in myDaemonProcesses.ToList())
          RemoveDaemonFromDocument(process.Document);
        myDaemonProcesses.Clear();
      }
    }

    /// <summary>
    /// This override and the empty ones that follow stop invalidation, reposting, visibility,
    /// document-change and write-lock events from starting new work.
    /// </summary>
    public override void Invalidate()
    {
    }

    public override void RepostHighlightingRequest()
    {
    }

    protected override void OnVisibleTextControlsChanged(object sender, EventArgs e)
    {
    }

    protected override void OnDocumentChanged(DocumentChange args)
    {
    }

    /// <summary>
    /// A PSI transaction means code is being modified, which the command-line run does not expect,
    /// so it is reported through Logger.Fail.
    /// </summary>
    protected override void OnPsiTransactionStarted()
    {
      Logger.Fail("Unexpected transaction in command line");
    }

    protected override void OnBeforeAcquiringWriteLock(object sender, EventArgs e)
    {
    }
  }

  [SolutionComponent]
  public class InspectCodeDependencyStore : DependencyStore
  {
    /// <summary>
    /// ThreadStatic gives each thread its own dependency set, null until it is set on that thread
    /// and shared by every store instance on that thread.
    /// </summary>
    [ThreadStatic]
    private static DependencySetInfo ourDependencySet;

    public InspectCodeDependencyStore(Lifetime lifetime, IPsiFiles psiFiles, DependencyFactory dependencyFactory, IShellLocks shellLocks)
      : base(lifetime, psiFiles, dependencyFactory, shellLocks)
    {
    }

    protected override DependencySetInfo DependencySet
    {
      get
      {
        return ourDependencySet;
      }
      set
      {
        ourDependencySet = value;
      }
    }
  }

  [SolutionComponent]
  public class InspectCodeDaemonThread : DaemonThread
  {
    [NotNull]
    private readonly Lifetime myLifetime;
    [NotNull]
    private readonly ITaskHost myTasks;

    public InspectCodeDaemonThread([NotNull] Lifetime lifetime, [NotNull] IShellLocks tasks, [NotNull] ILogger logger)
      : base(lifetime, tasks, logger)
    {
      // Only the task host is kept from the locks object; the barriers below come from it.
      myTasks = tasks.Tasks;
      myLifetime = lifetime;
    }

    // Execute the daemon 'background' tasks on the calling thread, so we avoid any thread marshalling issue.
    public override void EnqueueDaemonJob(Action action)
    {
      // An exception from the job propagates straight to whoever enqueued it.
      action();
    }

    /// <summary>
    /// Any read throws InvalidOperationException, so callers must not query it.
    /// </summary>
    public override bool HighlightingInProgress => throw new System.InvalidOperationException();

    public override bool IsDaemonThread => true;

    /// <summary>
    /// Both barrier methods ignore their arguments and return a barrier from the task host that is
    /// bound to the component lifetime.
    /// </summary>
    public override TaskBarrier CreateFibers(IDaemonProcess owner, string activityDescription)
    {
      return myTasks.CreateBarrier(myLifetime);
    }

    public override TaskBarrier CreateInterProcessFibers(string activityDescription)
    {
      return myTasks.CreateBarrier(myLifetime);
    }
  }
}
