/*
 * Makes the solution host hand out a SolutionLoadTasksSchedulerSync built on the shell locks
 * instead of the base provider's scheduler. The locks are the only state it keeps.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.TaskScheduler;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost.Impl;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  [ShellComponent]
  internal class InspectCodeSolutionLoadTasksSchedulerProvider : SolutionHostLoadTasksSchedulerProvider
  {
    private readonly IShellLocks myLocks;

    public InspectCodeSolutionLoadTasksSchedulerProvider([NotNull] IShellLocks locks)
          : base(locks)
    {
      // A null argument throws here. GetTasksScheduler needs this field on every call.
      myLocks = locks ?? throw new System.ArgumentNullException(nameof(locks));
    }

    public override ISolutionLoadTasksScheduler GetTasksScheduler()
    {
      // Each call builds a new scheduler, so callers never share one scheduler's state.
      return new SolutionLoadTasksSchedulerSync(myLocks);
    }
  }
}
