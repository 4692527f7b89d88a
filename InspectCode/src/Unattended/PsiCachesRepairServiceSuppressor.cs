/*
 * Replaces the solution's PSI cache repair service with one that takes the same dependencies but
 * does nothing when asked to force-update a file or to handle queued forced updates. As a result,
 * neither of these two entry points triggers a cache repair.
 */
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.GroupingEvents;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;
using JetBrains.ReSharper.Psi.Caches.Statistics;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.Application.Settings;
using JetBrains.Util;

// ReSharper disable once CheckNamespace

namespace JetBrains.CommandLine.InspectCode.Unattended;

[SolutionComponent]
public class PsiCachesRepairServiceSuppressor : PsiCachesRepairService
{
  // ReSharper disable once TooManyDependencies
  public PsiCachesRepairServiceSuppressor(Lifetime lifetime,
    ISolution solution,
    [NotNull] IPsiCaches psiCaches,
    [NotNull] IPsiFiles psiFiles,
    [NotNull] IShellLocks locks,
    [NotNull] IGroupingEventFactory groupingEventFactory,
    ISettingsStore settingsStore,
    BrokenCachesStatisticsCollector brokenCachesStatisticsCollector,
    [NotNull] ILogger logger)
    : base(lifetime, solution, psiCaches, psiFiles, locks, groupingEventFactory, settingsStore,
      brokenCachesStatisticsCollector, logger)
  {
  }

  /// <summary>
  /// Both arguments are ignored, and the reason text is neither logged nor stored.
  /// </summary>
  public override void ForceUpdateFile(IPsiSourceFile sourceFile, string reason)
  {
    // Need to suppress this because CachesUpdateRepairServiceCore cause fatal faults during PSI initialization
  }

  /// <summary>
  /// Left empty, so this override processes no pending forced updates.
  /// </summary>
  protected override void ForceUpdateFilesHandler()
  {
    // See above
  }
}
