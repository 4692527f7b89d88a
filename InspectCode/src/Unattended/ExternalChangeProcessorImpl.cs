/*
 * Solution component that stands in for the external change processor. It forwards every service
 * to the base constructor, with the status bar optional and null by default, and it drops file
 * system change notifications.
 */
using JetBrains.Application.changes;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.StdApplicationUI.StatusBars;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Assemblies.Impl;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
    [SolutionComponent]
    internal class ExternalChangeProcessorImpl : ExternalChangeProcessor
    {
        public ExternalChangeProcessorImpl(Lifetime lifetime, ISolution solution, IShellLocks shellLocks,
            IProjectModelBatchChangeManager projectModelBatchChangeManager, ModuleReferenceResolveSync moduleReferenceResolveSync,
            ChangeManager changeManager, IFileSystemTracker fileSystemTracker, ILogger logger, IStatusBar statusBar = null) 
            : base(lifetime, solution, shellLocks, projectModelBatchChangeManager, moduleReferenceResolveSync, changeManager, fileSystemTracker, logger, statusBar)
        {
        }

        /// <summary>
        /// Left empty with no base call, so whatever the base class does with file system changes
        /// is skipped and no change is handled through this processor during a run.
        /// </summary>
        public override void OnFileSystemChanged(FileSystemChange change)
        {
        }
    }
}
