/*
 * Supplies the solution-wide analysis manager used by InspectCode as a solution analysis
 * component. It derives from SolutionAnalysisManager and adds no logic of its own. Its constructor
 * passes the received dependencies to the base constructor in the order that constructor declares.
 */
using JetBrains.Application.changes;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Daemon.Impl;
using JetBrains.ReSharper.Daemon.Impl.ProjectModelWrapper;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.FileImages;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;
using JetBrains.ReSharper.Psi.GeneratedCode;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  /// <summary>
  /// This attribute, not any call in this file, is what gets the class created. The component
  /// container resolves every constructor argument.
  /// </summary>
  [SolutionAnalysisComponent]
  internal class SolutionAnalysisManagerImpl : SolutionAnalysisManager
  {
    /// <summary>
    /// Every parameter must be resolvable from the container. If the base constructor's signature
    /// changes, the argument list below has to be kept in the same order.
    /// </summary>
    public SolutionAnalysisManagerImpl(
      ILogger logger,
      Lifetime lifetime,
      ISolution solution,
      DocumentManager documentManager,
      IShellLocks locks,
      FileImages fileImages,
      StageIdManager stageIdManager,
      IssueStrings issueStrings,
      IssueClasses issueClasses,
      IPsiConfiguration psiConfiguration,
      SolutionAnalysisConfiguration sweaConfiguration,
      ISettingsStore settingsStore,
      DaemonResults daemonResults,
      AnalysisResultsManager analysisResultsManager,
      DaemonEnablePolicy enablePolicy,
      HighlightingResultsMap highlightingResultsMap,
      ChangeManager changeManager,
      DaemonExcludedFilesManager daemonExcludedFilesManager,
      IPsiModules psiModules,
      UpdatableTextRangesSources updatableTextRangesSources,
      IPersistentIndexManager persistentIndexManager,
      DependencyManager dependencyManager,
      ISolutionAnalysisIndicator indicator)
      : base(logger, lifetime, solution, documentManager, locks, fileImages, stageIdManager, issueClasses,
        psiConfiguration, sweaConfiguration, settingsStore, daemonResults, analysisResultsManager, enablePolicy,
        highlightingResultsMap, changeManager, daemonExcludedFilesManager, psiModules, persistentIndexManager,
        dependencyManager, indicator)
    {
    }
  }
}
