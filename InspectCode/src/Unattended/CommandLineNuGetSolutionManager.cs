/*
 * Registers a NuGet solution manager as a PSI component for the command-line tool. The constructor
 * forwards every dependency unchanged to NuGetSolutionManager and adds no behaviour of its own.
 * The container supplies all ten arguments.
 */
using JetBrains.Application;
using JetBrains.Application.changes;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.platforms;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Packages;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  [PsiComponent]
  public class CommandLineNuGetSolutionManager : NuGetSolutionManager
  {
    /// <summary>
    /// Argument order must match the base constructor exactly, since every parameter is forwarded
    /// positionally; adding a parameter here means passing it through or storing it separately.
    /// </summary>
    public CommandLineNuGetSolutionManager(Lifetime lifetime,
                                           ChangeManager changeManager,
                                           ISolutionCaches persistentIndexManager,
                                           IShellLocks locks,
                                           IFileSystemTracker fileSystemTracker,
                                           JetBrains.ProjectModel.ISolution solution,
                                           RepositorySettings repositorySettings,
                                           ILogger logger,
                                           PackagesDatabase database,
                                           NuGetRunningState runningState)
      : base(lifetime, changeManager, persistentIndexManager, locks, fileSystemTracker, solution, repositorySettings,
             logger, database, runningState)
    {
    }
  }
}
