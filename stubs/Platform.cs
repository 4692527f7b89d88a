// Stand-in for the rest of the platform that the tool's components take or extend: services that
// a command-line run needs only to exist (caches, NuGet, documents, text controls, daemon threads
// and stages, file system tracking). Not the platform's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Application;
using JetBrains.Application.changes;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Application.SynchronizationPoint;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.Util;

namespace JetBrains.Application
{
  public interface IApplicationHost { }
  [ShellComponent] public sealed class ApplicationHost : IApplicationHost { }
}

namespace JetBrains.Application.BuildScript.Application
{
  public interface IWindowBranding { string ProductDisplayName { get; } }

  [ShellComponent]
  public sealed class WindowBranding : IWindowBranding
  {
    private readonly Environment.HostParameters.IHostProductInfo myProductInfo;
    public WindowBranding(Environment.HostParameters.IHostProductInfo productInfo) { myProductInfo = productInfo; }
    public string ProductDisplayName => myProductInfo.ProductPresentableName;
  }
}

namespace JetBrains.Application.changes
{
  public sealed class ChangeMap
  {
    /// <summary>
    /// The result is always empty here, so a handler of Changed2 finds no change of any type. The
    /// platform's map yields the changes of that type that were recorded during the transaction.
    /// </summary>
    public IEnumerable<T> GetChanges<T>() => Enumerable.Empty<T>();
  }

  public sealed class ChangeEventArgs
  {
    public ChangeMap ChangeMap { get; } = new ChangeMap();
  }

  /// <summary>Tells of changes to the model; a run that only reads makes none.</summary>
  [SolutionComponent]
  public sealed class ChangeManager
  {
    public ISignal<ChangeEventArgs> Changed2 { get; } = new Signal<ChangeEventArgs>("Changed2");
  }
}

namespace JetBrains.Application.FileSystemTracker
{
  public interface IFileSystemTracker { bool Enabled { get; set; } }

  public sealed class FileSystemChange { }

  /// <summary>Watches the file system while enabled.</summary>
  public class FileSystemTrackerImpl : IFileSystemTracker
  {
    /// <summary>
    /// Every argument is ignored and nothing is watched, so Enabled only stores a flag. The
    /// platform's tracker watches the disk and reports changes while it is enabled.
    /// </summary>
    public FileSystemTrackerImpl(Lifetime lifetime, SynchronizationPoints synchronizationPoints, IThreading threading) { }
    public bool Enabled { get; set; } = true;
    public virtual bool AsyncCommitAllowed => true;
  }
}

namespace JetBrains.Application.SynchronizationPoint
{
  /// <summary>Points that the caches reach when they are done; loading here is synchronous, so all are reached.</summary>
  [ShellComponent]
  public sealed class SynchronizationPoints
  {
    public IProperty<bool> AllSyncPointsReached { get; } = new Property<bool>(Lifetime.Eternal, "AllSyncPointsReached", true);
    public string GetNotReachedSyncPointsReasons() => "";
  }
}

namespace JetBrains.Application.PersistentMap
{
  [ShellComponent] public sealed class DbDriverManager { }
  [ShellComponent] public sealed class PolymorphicMarshallers { }
}

namespace JetBrains.Application.StdApplicationUI.StatusBars { public interface IStatusBar { } }

namespace JetBrains.ProjectModel.Caches
{
  public interface ISolutionCaches { FileSystemPath CachesDirectory { get; } }
}

namespace JetBrains.ProjectModel.Settings.Storages
{
  [SolutionComponent] public sealed class ProjectSettingsStorageComponent { }
}

namespace JetBrains.ProjectModel.Properties { [SolutionComponent] public sealed class ProjectPropertiesListener { } }
namespace JetBrains.ProjectModel.Persistence { [SolutionComponent] public sealed class PersistentProjectItemProperties { } }
namespace JetBrains.ProjectModel.Transaction { public interface IProjectModelBatchChangeManager { } [SolutionComponent] public sealed class ProjectModelBatchChangeManager : IProjectModelBatchChangeManager { } }
namespace JetBrains.ProjectModel.Assemblies.Impl { [SolutionComponent] public sealed class ModuleReferenceResolveSync { } }
namespace JetBrains.ProjectModel.Model2.Transaction { public interface IEnsureWritableHandler { } }
namespace JetBrains.ProjectModel.Tasks
{
  public interface ISolutionLoadTasksScheduler { }
  [SolutionComponent] public sealed class ProjectModelUpdateStates { }
}
namespace JetBrains.ProjectModel.NuGet { public interface INuGetZone : Application.BuildScript.Application.Zones.IZone { } }

namespace JetBrains.ProjectModel.DataContext
{
  public static class DataContextEx
  {
    /// <summary>
    /// The solution is not put into the context, so this context carries no data. The platform's
    /// context carries the solution for the actions that read it.
    /// </summary>
    public static Application.DataContext.IDataContext ToDataContext(this ISolution solution) => new SolutionDataContext();
    private sealed class SolutionDataContext : Application.DataContext.IDataContext { }
  }
}

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  public interface IAssemblyCollection { void Dump(TextWriter writer); }

  /// <summary>The assemblies the solution's projects reference.</summary>
  [SolutionComponent]
  public sealed class AssemblyCollection : IAssemblyCollection
  {
    private readonly ISolution mySolution;
    public AssemblyCollection(ISolution solution) { mySolution = solution; }
    public void Dump(TextWriter writer)
    {
      foreach (var reference in mySolution.Projects.SelectMany(p => p.Compilations).SelectMany(c => c.References).OfType<Microsoft.CodeAnalysis.PortableExecutableReference>()
                 .Select(r => r.FilePath).Distinct().OrderBy(p => p))
        writer.WriteLine("Assembly {0}", reference);
    }
  }
}

namespace JetBrains.ProjectModel.Packages
{
  [SolutionComponent] public sealed class RepositorySettings { }
  [SolutionComponent] public sealed class PackagesDatabase { }
  [SolutionComponent] public sealed class NuGetRunningState { }

  /// <summary>NuGet packages of the solution: what a project's restore resolved; a command-line run restores none itself.</summary>
  public class NuGetSolutionManager
  {
    private readonly ILogger myLogger;

    public NuGetSolutionManager(Lifetime lifetime, ChangeManager changeManager, ISolutionCaches persistentIndexManager, IShellLocks locks,
      IFileSystemTracker fileSystemTracker, ISolution solution, RepositorySettings repositorySettings, ILogger logger, PackagesDatabase database,
      NuGetRunningState runningState) { myLogger = logger; }

    /// <summary>The compile assets of the project's packages for the framework, from its assets file; none, with a warning, before a restore.</summary>
    public IEnumerable<string> GetCompileAssemblies(string projectName, string assetsFile, global::NuGet.Frameworks.NuGetFramework framework, bool hasPackageReferences)
    {
      if (!File.Exists(assetsFile))
      {
        if (hasPackageReferences && myWarned.Add(projectName))
          myLogger.Warn("Project '{0}' is not restored: its package references are not resolved. Restore it, or run with --build", projectName);
        return Enumerable.Empty<string>();
      }
      var lockFile = global::NuGet.ProjectModel.LockFileUtilities.GetLockFile(assetsFile, global::NuGet.Common.NullLogger.Instance);
      var target = framework == null ? lockFile.Targets.FirstOrDefault() : lockFile.GetTarget(framework, null);
      return (target?.Libraries ?? new List<global::NuGet.ProjectModel.LockFileTargetLibrary>()).Where(l => l.Type == "package")
        .SelectMany(l => l.CompileTimeAssemblies.Where(a => Path.GetFileName(a.Path) != "_._")
          .Select(a => lockFile.PackageFolders.Select(f => Path.Combine(f.Path, lockFile.GetLibrary(l.Name, l.Version).Path, a.Path)).FirstOrDefault(File.Exists)))
        .Where(p => p != null);
    }

    private readonly HashSet<string> myWarned = new HashSet<string>();
  }
}

namespace JetBrains.ProjectModel.Impl
{
  /// <summary>Applies changes on disk to the model.</summary>
  public class ExternalChangeProcessor
  {
    public ExternalChangeProcessor(Lifetime lifetime, ISolution solution, IShellLocks shellLocks, Transaction.IProjectModelBatchChangeManager projectModelBatchChangeManager,
      Assemblies.Impl.ModuleReferenceResolveSync moduleReferenceResolveSync, ChangeManager changeManager, IFileSystemTracker fileSystemTracker, ILogger logger,
      Application.StdApplicationUI.StatusBars.IStatusBar statusBar) { }
    /// <summary>
    /// The body is empty, so changes on disk never reach the model. The platform's processor
    /// applies them to the project model.
    /// </summary>
    public virtual void OnFileSystemChanged(FileSystemChange change) { }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util
{
  /// <summary>Keeps the solution caches in their folder: the custom location when one is given, else a temporary one.</summary>
  public abstract class CltSolutionCaches : ISolutionCaches
  {
    private readonly ISolution mySolution;
    private readonly ILogger myLogger;
    private FileSystemPath myCachesDirectory;

    protected CltSolutionCaches(Lifetime lifetime, ILogger logger, ISettingsStore settingsStore, ISolution solution, IApplicationHost applicationHost,
      SolutionSettingsReadyForSolutionInstanceComponent solutionSettingsReady, DbDriverManager driverManager, PolymorphicMarshallers polymorphicMarshallers,
      IShellLocks taskHost)
    {
      mySolution = solution;
      myLogger = logger;
    }

    protected abstract FileSystemPath CustomCachesLocation { get; }

    /// <summary>The folder of this solution's caches, made on first use and holding an index of its source files.</summary>
    public FileSystemPath CachesDirectory
    {
      get
      {
        if (myCachesDirectory != null) return myCachesDirectory;
        var root = CustomCachesLocation.IsNullOrEmpty() ? FileSystemPath.Parse(Path.Combine(Path.GetTempPath(), "InspectCode", "Caches")) : CustomCachesLocation;
        var solutionPath = mySolution.SolutionFilePath.FullPath;
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(solutionPath)), 0, 4);
        var directory = root.Combine(mySolution.SolutionFilePath.NameWithoutExtension + "." + hash);
        Directory.CreateDirectory(directory.FullPath);
        File.WriteAllLines(directory.Combine("files.idx").FullPath, new[] { solutionPath }.Concat(mySolution.Projects.SelectMany(p => p.Compilations).SelectMany(c => c.SyntaxTrees)
          .Select(t => t.FilePath).Distinct().Where(File.Exists).Select(f => $"{f}\t{new FileInfo(f).Length}\t{File.GetLastWriteTimeUtc(f):O}")));
        myLogger.Verbose("Solution caches are kept in {0}", directory);
        return myCachesDirectory = directory;
      }
    }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings
{
  /// <summary>The settings layer of the command line: above every other layer.</summary>
  [ShellComponent]
  public sealed class CommandLineToolStorageMountingPointProvider : IProvider<ISettingsStorageMountPoint>
  {
    public CommandLineToolStorageMountingPointProvider(Lifetime lifetime, ILogger logger)
    {
      Item = new SettingsStorageMountPoint(new SettingsStorageFlat("CommandLine", logger), SettingsStorageMountPoint.MountPath.Default,
        MountPointFlags.OutOfTransactions, SettingsStorageMountPointPriorityClasses.CommandLine, JetBrains.Application.Settings.IsAvailable.Always,
        new Dictionary<PropertyId, object> { { UserFriendlySettingsLayers.LayerId, "CommandLine" }, { UserFriendlySettingsLayers.DisplayName, "Command line" } });
      Items = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, "CommandLine", new[] { Item });
    }

    public ISettingsStorageMountPoint Item { get; }
    public ICollectionEvents<ISettingsStorageMountPoint> Items { get; }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Util
{
  /// <summary>A file wildcard relative to a folder: * and ? stay within a folder, ** crosses folders; one without a slash matches file names.</summary>
  public sealed class PathWildcard
  {
    private readonly Regex myRegex;
    private readonly bool myNameOnly;

    public PathWildcard(string pattern)
    {
      pattern = pattern.Replace('\\', '/').TrimStart('.', '/');
      myNameOnly = !pattern.Contains('/');
      myRegex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$",
        RegexOptions.IgnoreCase);
    }

    public bool Matches(string relativePath) => myRegex.IsMatch(myNameOnly ? relativePath.Substring(relativePath.LastIndexOf('/') + 1) : relativePath);
  }

  /// <summary>Files that some wildcard matches; with no wildcards, every file or none, as the default says.</summary>
  public sealed class FileSystemPathFiler
  {
    private readonly PathWildcard[] myWildcards;
    private readonly FileSystemPath myBaseDirectory;
    private readonly bool myDefault;

    public FileSystemPathFiler(PathWildcard[] wildcards, FileSystemPath baseDirectory, bool matchesWhenEmpty)
    {
      myWildcards = wildcards ?? Array.Empty<PathWildcard>();
      myBaseDirectory = baseDirectory;
      myDefault = matchesWhenEmpty;
    }

    public bool Matches(FileSystemPath path)
      => myWildcards.Length == 0 ? myDefault : myWildcards.Any(w => w.Matches(path.MakeRelativeTo(myBaseDirectory)));
  }
}

namespace JetBrains.DocumentManagers
{
  [SolutionComponent] public sealed class DocumentManager { }
  [SolutionComponent] public sealed class DocumentToProjectFileMappingStorage { }
}

namespace JetBrains.DocumentManagers.Transactions { [SolutionComponent] public sealed class SolutionDocumentTransactionManager { } }
namespace JetBrains.DocumentModel { public sealed class DocumentChange { } }
namespace JetBrains.TextControl { public interface ITextControlManager { } [SolutionComponent] public sealed class TextControlManager : ITextControlManager { } }
namespace JetBrains.TextControl.DocumentMarkup
{
  public interface IDocumentMarkupManager { }
  [SolutionComponent] public sealed class DocumentMarkupManager : IDocumentMarkupManager { }
  public interface IHighlightingAttributeRegistry { }
  [SolutionComponent] public sealed class HighlightingAttributeRegistry : IHighlightingAttributeRegistry { }
}
namespace JetBrains.ReSharper.Feature.Services.TextControl { [SolutionComponent] public sealed class InvisibleTextControlsTracker { } }
namespace JetBrains.ReSharper.Psi.Files { [SolutionComponent] public sealed class AsyncCommitService { } }

namespace JetBrains.ReSharper.Psi.Caches
{
  public interface IPsiCaches { }
  [SolutionComponent] public sealed class PsiCaches : IPsiCaches { }
  public interface IPersistentIndexManager { }
  [SolutionComponent] public sealed class PersistentIndexManager : IPersistentIndexManager { }

  /// <summary>Repairs broken caches by reading files again.</summary>
  public class PsiCachesRepairService
  {
    public PsiCachesRepairService(Lifetime lifetime, ISolution solution, IPsiCaches psiCaches, IPsiFiles psiFiles, IShellLocks locks,
      Application.Threading.GroupingEvents.IGroupingEventFactory groupingEventFactory, ISettingsStore settingsStore,
      Statistics.BrokenCachesStatisticsCollector brokenCachesStatisticsCollector, ILogger logger) { }
    /// <summary>
    /// Nothing is read again here. The platform's service marks the file so that it is parsed again
    /// and its caches are rebuilt.
    /// </summary>
    public virtual void ForceUpdateFile(IPsiSourceFile sourceFile, string reason) { }
    protected virtual void ForceUpdateFilesHandler() { }
  }
}

namespace JetBrains.ReSharper.Psi.Caches.Statistics { [SolutionComponent] public sealed class BrokenCachesStatisticsCollector { } }

namespace JetBrains.ReSharper.Psi.Dependencies
{
  [SolutionComponent] public sealed class DependencyFactory { }
  public sealed class DependencySetInfo { }

  /// <summary>Records which files a file's analysis depends on.</summary>
  public class DependencyStore
  {
    public DependencyStore(Lifetime lifetime, IPsiFiles psiFiles, DependencyFactory dependencyFactory, IShellLocks shellLocks) { }
    protected virtual DependencySetInfo DependencySet { get; set; }
  }
}

namespace JetBrains.ReSharper.Daemon.Impl.ProjectModelWrapper { [SolutionComponent] public sealed class DependencyManager { } }
namespace JetBrains.ReSharper.Psi.Web { internal static class NamespaceAnchor { } }
namespace JetBrains.ReSharper.Psi.CSharp.Impl { internal static class NamespaceAnchor { } }
namespace JetBrains.ReSharper.Psi.VB.Impl { internal static class NamespaceAnchor { } }
namespace JetBrains.ReSharper.Psi.Asp { public interface ILanguageAspZone : Application.BuildScript.Application.Zones.IZone { } }

namespace JetBrains.ReSharper.Psi.Asp.Impl.Generate.LinqToXsd
{
  /// <summary>Generates code from XML schemas of web projects.</summary>
  public class LinqToXsdSupportManager
  {
    public LinqToXsdSupportManager(ISolution solution, ILogger logger, IShellLocks locks, ChangeManager changeManager, DocumentManagers.DocumentManager documentManager,
      Lifetime lifetime, DocumentModel.Storage.IDocumentStorageHelpers documentStorageHelpers, ProjectModel.Model2.Transaction.IEnsureWritableHandler ensureWritableHandler,
      ProjectModel.Tasks.ISolutionLoadTasksScheduler scheduler) { }
    protected virtual bool Sync => false;
  }
}

namespace JetBrains.ReSharper.Daemon
{
  public interface IDaemonProcess { IDocument Document { get; } }
  public interface IDaemonThread { }
  [SolutionComponent] public sealed class DaemonStageManager { }

  /// <summary>The thread that the daemon's jobs run on.</summary>
  public class DaemonThread : IDaemonThread
  {
    public DaemonThread(Lifetime lifetime, IShellLocks locks, ILogger logger) { }
    /// <summary>
    /// The action runs at once on the calling thread. The platform's daemon thread queues the job
    /// to run later on its own thread, so IsDaemonThread stays false here even inside a job.
    /// </summary>
    public virtual void EnqueueDaemonJob(Action action) => action();
    public virtual bool HighlightingInProgress => false;
    public virtual bool IsDaemonThread => false;
    public virtual TaskBarrier CreateFibers(IDaemonProcess owner, string activityDescription) => new TaskBarrier();
    public virtual TaskBarrier CreateInterProcessFibers(string activityDescription) => new TaskBarrier();
  }
}

namespace JetBrains.ReSharper.Daemon.Impl
{
  /// <summary>The background highlighting of open documents; a command-line run opens none.</summary>
  [SolutionComponent]
  public class DaemonImpl
  {
    protected readonly object mySyncRoot = new object();
    protected readonly List<IDaemonProcess> myDaemonProcesses = new List<IDaemonProcess>();

    /// <summary>
    /// Every argument is ignored and no event is subscribed to, so the empty handlers below never
    /// run from here. The platform's daemon subscribes to document, text control and PSI changes to
    /// start highlighting.
    /// </summary>
    public DaemonImpl(ISolution solution, Lifetime lifetime, IPsiServices psiServices, DocumentManagers.DocumentManager documentManager, IShellLocks locks,
      TextControl.ITextControlManager textControlManager, Feature.Services.TextControl.InvisibleTextControlsTracker invisibleTextControls,
      ChangeManager changeManager, DaemonStageManager daemonStageManager, Feature.Services.Daemon.HighlightingSettingsManager highlightingSettingsManager,
      DaemonExcludedFilesManager excludedFilesManager, SolutionAnalysis.SolutionAnalysisService solutionAnalysisService,
      TextControl.DocumentMarkup.IDocumentMarkupManager documentMarkupManager, AsyncCommitService asyncCommitService,
      SolutionAnalysis.ISolutionAnalysisIndicator solutionAnalysisIndicator, ISettingsStore settingsStore, IDaemonThread daemonThread,
      ProjectModel.Tasks.ISolutionLoadTasksScheduler scheduler, SolutionAnalysis.DaemonEnablePolicy daemonEnablePolicy,
      DocumentManagers.Transactions.SolutionDocumentTransactionManager solutionDocumentTransactionManager,
      SolutionAnalysis.SolutionAnalysisConfiguration solutionAnalysisConfiguration, DocumentManagers.DocumentToProjectFileMappingStorage documentStorage,
      ProjectContext projectContext, ProjectModel.Tasks.ProjectModelUpdateStates projectModelUpdateStates, TextControl.DocumentMarkup.IHighlightingAttributeRegistry registry)
    {
    }

    public virtual bool InterruptFlag { get; set; }

    /// <summary>
    /// The daemon is never paused, and disposing the handle does nothing. The platform's Suspend
    /// stops background highlighting until the handle is disposed.
    /// </summary>
    public IDisposable Suspend() => new Resume();

    protected virtual void OnStagesChanged() { }
    protected void RemoveDaemonFromDocument(IDocument document) { }
    public virtual void Invalidate() { }
    public virtual void RepostHighlightingRequest() { }
    protected virtual void OnVisibleTextControlsChanged(object sender, EventArgs e) { }
    protected virtual void OnDocumentChanged(DocumentChange args) { }
    protected virtual void OnPsiTransactionStarted() { }
    protected virtual void OnBeforeAcquiringWriteLock(object sender, EventArgs e) { }

    private sealed class Resume : IDisposable
    {
      public void Dispose() { }
    }
  }
}
