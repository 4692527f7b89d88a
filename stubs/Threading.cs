// Stand-in for the platform's threading: dispatcher, shell locks, worker threads, task barriers and
// progress. Plain and synchronous where the program allows it; not the platform's own code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Threading
{
  /// <summary>The main thread's message queue.</summary>
  public static class JetDispatcher
  {
    private static readonly BlockingCollection<Action> ourQueue = new BlockingCollection<Action>();

    public static void Post(Action action) => ourQueue.Add(action);

    public static void PumpMessagesOnce()
    {
      while (ourQueue.TryTake(out var action)) action();
    }

    /// <summary>Pumps messages while the condition holds; false when the timeout came first.</summary>
    public static bool Run(IProperty<bool> condition, TimeSpan timeout, bool pumpFirst)
    {
      var deadline = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + timeout;
      while (condition.Value)
      {
        if (DateTime.UtcNow >= deadline) return false;
        if (ourQueue.TryTake(out var action, 20)) action();
      }
      return true;
    }

    public static void Run(Func<bool> condition)
    {
      while (condition())
        if (ourQueue.TryTake(out var action, 20)) action();
    }
  }
}

namespace JetBrains.Application.Threading
{
  public interface IThreading
  {
    ReentrancyGuard ReentrancyGuard { get; }
    ITaskHost Tasks { get; }
  }

  public interface IShellLocks : IThreading
  {
    ContentModelLocks ContentModelLocks { get; }
    void ExecuteOrQueueReadLock(string name, Action action);
    void ExecuteOrQueueReadLock(Lifetime lifetime, string name, Action action);
    void ExecuteWithReadLock(Action action);
    void ExecuteWithWriteLock(Action action);
    IDisposable UsingReadLock();
  }

  /// <summary>Runs guarded actions now, or queues them to the main thread.</summary>
  public sealed class ReentrancyGuard
  {
    public void Execute(string name, Action action) => action();
    public T Execute<T>(string name, IProgressIndicator progress, Func<IProgressIndicator, T> action) => action(progress);
    public void Queue(Action action) => JetDispatcher.Post(action);
  }

  public sealed class BeforeAcquiringWriteLockEventArgs : EventArgs { }

  public sealed class ContentModelLocks
  {
    public event EventHandler<BeforeAcquiringWriteLockEventArgs> BeforeAcquiringWriteLock;
    internal void OnBeforeWriteLock(object sender) => BeforeAcquiringWriteLock?.Invoke(sender, new BeforeAcquiringWriteLockEventArgs());
  }

  /// <summary>One read/write lock for the whole model.</summary>
  [Environment.EnvironmentComponent]
  public sealed class ShellLocks : IShellLocks
  {
    private readonly ReaderWriterLockSlim myLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
    public ReentrancyGuard ReentrancyGuard { get; } = new ReentrancyGuard();
    public ITaskHost Tasks { get; } = new TaskHost();
    public ContentModelLocks ContentModelLocks { get; } = new ContentModelLocks();

    /// <summary>
    /// Unlike the platform, which may queue the action for the main thread when the read lock can't
    /// be taken there, this stub never queues: the action runs at once on the calling thread under
    /// the read lock, and the name is ignored.
    /// </summary>
    public void ExecuteOrQueueReadLock(string name, Action action) => ExecuteWithReadLock(action);
    /// <summary>
    /// The lifetime is ignored too, so the action runs even when that lifetime has already ended,
    /// whereas the platform's queued work is bound to the lifetime it is given.
    /// </summary>
    public void ExecuteOrQueueReadLock(Lifetime lifetime, string name, Action action) => ExecuteWithReadLock(action);

    public void ExecuteWithReadLock(Action action)
    {
      using (UsingReadLock()) action();
    }

    public void ExecuteWithWriteLock(Action action)
    {
      ContentModelLocks.OnBeforeWriteLock(this);
      myLock.EnterWriteLock();
      try { action(); }
      finally { myLock.ExitWriteLock(); }
    }

    public IDisposable UsingReadLock()
    {
      myLock.EnterReadLock();
      return new Cookie(myLock.ExitReadLock);
    }

    private sealed class Cookie : IDisposable
    {
      private Action myRelease;
      public Cookie(Action release) { myRelease = release; }
      public void Dispose() { Interlocked.Exchange(ref myRelease, null)?.Invoke(); }
    }
  }

  /// <summary>Makes threads that run queued work in order until they are shut down.</summary>
  [ShellComponent]
  public class WorkerThreadShop
  {
    public WorkerThread Create(Lifetime lifetime, string name) => new WorkerThread(name);
  }

  public sealed class WorkerThread
  {
    private readonly BlockingCollection<Action> myQueue = new BlockingCollection<Action>();
    private volatile bool myIsShutDown;

    public WorkerThread(string name)
    {
      new Thread(() =>
      {
        foreach (var action in myQueue.GetConsumingEnumerable())
        {
          try { action(); }
          catch (Exception e) { Util.Logging.Logger.Interface.Error("{0}: {1}", name, e); }
        }
        myIsShutDown = true;
      }) { Name = name, IsBackground = true }.Start();
    }

    public bool IsShutDown => myIsShutDown;
    public void BeginInvoke(string name, Action action) => myQueue.Add(action);
    public void BeginInvokeShutdown() => myQueue.CompleteAdding();
  }
}

namespace JetBrains.Application.Threading.Tasks
{
  public interface ITaskHost
  {
    TaskBarrier CreateBarrier(Lifetime lifetime);
  }

  public interface ITaskBarrier : IDisposable
  {
    void EnqueueJob(Action action);
  }

  internal sealed class TaskHost : ITaskHost
  {
    public TaskBarrier CreateBarrier(Lifetime lifetime) => new TaskBarrier();
  }

  /// <summary>Runs queued jobs on pool threads, at most the restricted count at once; Dispose waits for all.</summary>
  public class TaskBarrier : ITaskBarrier
  {
    private readonly List<Task> myTasks = new List<Task>();
    private SemaphoreSlim myLimit;

    public void EnqueueJob(Action action)
    {
      var limit = myLimit;
      var task = Task.Run(() =>
      {
        limit?.Wait();
        try { action(); }
        finally { limit?.Release(); }
      });
      lock (myTasks) myTasks.Add(task);
    }

    public ITaskBarrier RestrictConcurrentTaskCount(int count)
    {
      myLimit = new SemaphoreSlim(count, count);
      return this;
    }

    public void Dispose()
    {
      Task[] tasks;
      lock (myTasks) tasks = myTasks.ToArray();
      try { Task.WaitAll(tasks); }
      catch (AggregateException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
  }
}

namespace JetBrains.Application.Threading.TaskScheduler
{
  /// <summary>Runs solution load tasks at once, on the calling thread.</summary>
  public sealed class SolutionLoadTasksSchedulerSync : ProjectModel.Tasks.ISolutionLoadTasksScheduler
  {
    public SolutionLoadTasksSchedulerSync(IShellLocks locks) { }
  }
}

namespace JetBrains.Application.Threading.GroupingEvents
{
  public interface IGroupingEventFactory { }
  [ShellComponent] public sealed class GroupingEventFactory : IGroupingEventFactory { }
}

namespace JetBrains.Util.Threading.Tasks { internal static class NamespaceAnchor { } }

namespace JetBrains.Application.Progress
{
  public interface IProgressIndicator
  {
    string CurrentItemText { get; set; }
    void Start(int units);
    void Stop();
    void Advance(double units = 1);
    IProgressIndicator CreateSubProgress(double units);
  }

  /// <summary>A progress indicator that shows nothing: a console run has no progress bar.</summary>
  public sealed class NullProgressIndicator : IProgressIndicator
  {
    public static IProgressIndicator Create() => new NullProgressIndicator();
    public string CurrentItemText { get; set; }
    public void Start(int units) { }
    public void Stop() { }
    public void Advance(double units = 1) { }
    public IProgressIndicator CreateSubProgress(double units) => new NullProgressIndicator();
  }

  public sealed class InterruptableOnProgress
  {
    public InterruptableOnProgress(IProgressIndicator progress) { }
  }

  public static class ProgressIndicatorEx
  {
    public static void StartStop(this IProgressIndicator progress, int units, string text, Action action)
    {
      progress.Start(units);
      progress.CurrentItemText = text;
      try { action(); }
      finally { progress.Stop(); }
    }
  }
}

namespace JetBrains.Application.UI.Progress
{
  public enum TaskCancelable { No, Yes }
}

namespace JetBrains.Application.UI.Progress.UITasks
{
  /// <summary>Runs a task with a progress indicator; true when it ran to its end.</summary>
  [ShellComponent]
  public class UITaskExecutor
  {
    public TaskRunner SingleThreaded { get; } = new TaskRunner();

    public sealed class TaskRunner
    {
      /// <summary>
      /// The cancelable flag is ignored and the task gets an indicator that shows nothing, unlike
      /// the platform, which shows the task's progress to the user.
      /// </summary>
      public bool ExecuteTask(string title, UI.Progress.TaskCancelable cancelable, Action<IProgressIndicator> task)
      {
        try
        {
          task(NullProgressIndicator.Create());
          return true;
        }
        catch (Exception e)
        {
          Util.Logging.Logger.Interface.Error("{0} failed: {1}", title, e);
          return false;
        }
      }
    }
  }
}

namespace JetBrains.Application.UI.Progress.UITasks.UIProgressQueue2 { internal static class NamespaceAnchor { } }
namespace JetBrains.Collections { internal static class NamespaceAnchor { } }
