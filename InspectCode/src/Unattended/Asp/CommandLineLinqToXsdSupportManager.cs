/*
 * Adapts the LinqToXsd support manager for the command-line run: it passes every injected
 * dependency unchanged to the base constructor and overrides only the Sync flag.
 */
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel.Storage;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.Psi.Asp.Impl.Generate.LinqToXsd;
using JetBrains.Application.changes;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Asp
{
    [SolutionComponent]
    internal class CommandLineLinqToXsdSupportManager : LinqToXsdSupportManager
    {
        public CommandLineLinqToXsdSupportManager(ISolution solution, ILogger logger,
                                                  IShellLocks locks, ChangeManager changeManager,
                                                  DocumentManager documentManager,
                                                  Lifetime lifetime,
                                                  IDocumentStorageHelpers documentStorageHelpers,
                                                  IEnsureWritableHandler ensureWritableHandler,
                                                  ISolutionLoadTasksScheduler scheduler)
            : base(solution, logger, locks, changeManager, documentManager, lifetime, documentStorageHelpers, ensureWritableHandler, scheduler)
        {
        }

        /// <summary>
        /// Returns true on every read, so any branch in the base class that depends on Sync always
        /// takes the true case; no other base behavior is changed here.
        /// </summary>
        protected override bool Sync
        {
            get
            {
                return true;
            }
        }
    }
}
