// Stand-in for the platform's code analysis: per-file inspection is the Roslyn diagnostics of the
// file's project compilation; solution-wide analysis adds global warnings for non-private types and
// members that nothing in the solution references. Written for this tool; not the platform's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.ReSharper.Daemon.SolutionAnalysis.FileImages;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Psi;
using JetBrains.TextControl.Data;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using VB = Microsoft.CodeAnalysis.VisualBasic;

namespace JetBrains.ReSharper.Feature.Services.Daemon
{
  public enum Severity { INVALID_SEVERITY, DO_NOT_SHOW, INFO, HINT, SUGGESTION, WARNING, ERROR }

  public enum DaemonProcessKind { VISIBLE_DOCUMENT, SOLUTION_ANALYSIS, GLOBAL_WARNINGS, OTHER }

  public enum AnalysisScope { NONE, PROJECT, SOLUTION }

  [SettingsKey("CodeInspection/Highlighting")]
  public sealed class HighlightingSettings
  {
    public AnalysisScope AnalysisEnabled { get; set; }
  }

  public interface DaemonZone : Application.BuildScript.Application.Zones.IZone { }

  public interface IHighlighting { }

  public interface IRoslynDiagnosticHighlighting : IHighlighting
  {
    bool IsSuppressed { get; }
    string CompilerId { get; }
  }

  public interface IHighlightingWithCustomDisableRange { DocumentRange GetDisableRange(); }

  public enum OverlapKind { None, Identical }

  public interface IRangeable { DocumentRange Range { get; } }

  public sealed class HighlightingInfo : IRangeable
  {
    public HighlightingInfo(DocumentRange range, IHighlighting highlighting) { Range = range; Highlighting = highlighting; }
    public DocumentRange Range { get; }
    public IHighlighting Highlighting { get; }
    public OverlapKind Overlapped { get; set; }
  }

  public static class HighlightingInfoEx
  {
    /// <summary>The compiler diagnostic ids that the highlighting stands for.</summary>
    public static IReadOnlyList<string> GetCompilerIds(this HighlightingInfo info, IHighlightingSettingsManager manager, IPsiSourceFile file, PsiLanguageType language)
      => info.Highlighting is IRoslynDiagnosticHighlighting { CompilerId: { } id } ? new[] { id } : Array.Empty<string>();
  }

  public interface IHighlightingOverlapResolver
  {
    enum Layer { All }

    void ResolveOverlappedPreviousHighlightings(IReadOnlyCollection<HighlightingInfo> newInfos, bool fullRehighlight, DocumentRange invalidationRange,
      Layer layer, IContextBoundSettingsStore settingsStore, Func<bool> interruptChecker,
      out IReadOnlyCollection<HighlightingInfo> overlappedPreviousHighlightingInfos, out IReadOnlyCollection<HighlightingInfo> restoredPreviousHighlightingInfos);

  }

  /// <summary>Makes the resolver that hides highlightings another one covers; by default none is hidden.</summary>
  [ShellComponent]
  public class HighlightingOverlapResolverFactory
  {
    public HighlightingOverlapResolverFactory(IHighlightingSettingsManager highlightingSettingsManager, IShellLocks shellLocks)
    {
      HighlightingSettingsManager = highlightingSettingsManager;
      ShellLocks = shellLocks;
    }

    protected IHighlightingSettingsManager HighlightingSettingsManager { get; }
    protected IShellLocks ShellLocks { get; }
    /// <summary>
    /// Returns null in this stub, so CompilerDiagnostics hides no diagnostic that another one
    /// overlaps, unlike the platform's factory, which builds a resolver from the settings manager
    /// and locks it is given.
    /// </summary>
    public virtual IHighlightingOverlapResolver Create(IDocument document, IPsiSourceFile sourceFile) => null;
  }

  public interface IHighlightingSettingsManager { }
  [ShellComponent] public class HighlightingSettingsManager : IHighlightingSettingsManager { }

  public sealed class DaemonBehavior
  {
    public bool RunInFindCodeIssues { get; init; }
  }

  public static class DaemonUtil
  {
    public static IEnumerable<DaemonBehavior> GetLanguageSpecificDaemonBehaviors(this IPsiSourceFile file)
      => file.GetLanguages().Select(_ => new DaemonBehavior { RunInFindCodeIssues = true });
  }
}

namespace JetBrains.TextControl.Data
{
  public interface IRangeableContainer<T> where T : IRangeable
  {
    void Add(T item);
    IEnumerable<T> GetAllInRange(TextRange range);
  }

  public sealed class DefaultRangeableSet<T> { public static readonly Func<DefaultRangeableSet<T>> Factory = () => new DefaultRangeableSet<T>(); }

  /// <summary>Items of one document, found by the ranges they touch.</summary>
  public sealed class RangeableContainer<T, TSet> : IRangeableContainer<T> where T : IRangeable
  {
    private readonly List<T> myItems = new List<T>();
    /// <summary>
    /// The document, length, locks and set factory are all ignored: items go into a plain list, and
    /// GetAllInRange scans every item for one whose range intersects the given one.
    /// </summary>
    public RangeableContainer(IDocument document, int length, IShellLocks locks, Func<TSet> setFactory) { }
    public void Add(T item) => myItems.Add(item);
    public IEnumerable<T> GetAllInRange(TextRange range) => myItems.Where(i => i.Range.TextRange.Intersects(range)).ToList();
  }
}

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis
{
  public interface SweaZone : Application.BuildScript.Application.Zones.IZone { }

  public sealed class IssueType
  {
    public IssueType(string id, string category, Severity severity, string description) { Id = id; Category = category; Severity = severity; Description = description; }
    public string Id { get; }
    public string Category { get; }
    public Severity Severity { get; }
    public string Description { get; }
  }

  public interface IIssue
  {
    IssueType IssueType { get; }
    Severity GetSeverity();
    string Message { get; }
    IPsiSourceFile File { get; }
    IProject Project { get; }
    TextRange Range { get; }
    int Line { get; }
    int Column { get; }
  }

  public sealed class IssuePointer : IIssue
  {
    private readonly Severity mySeverity;
    public IssuePointer(IssueType type, Severity severity, string message, IPsiSourceFile file, TextRange range, int line, int column)
    {
      IssueType = type;
      mySeverity = severity;
      Message = message;
      File = file;
      Range = range;
      Line = line;
      Column = column;
    }

    public IssueType IssueType { get; }
    public Severity GetSeverity() => mySeverity;
    public string Message { get; }
    public IPsiSourceFile File { get; }
    public IProject Project => File.ToProjectFile().GetProject();
    public TextRange Range { get; }
    public int Line { get; }
    public int Column { get; }
  }

  /// <summary>Every issue type the analysis can report: the C# compiler's diagnostics and the global warnings.</summary>
  [ShellComponent]
  public sealed class IssueTypesManager
  {
    public static readonly IssueType UnusedType = new IssueType("UnusedType.Global", "Unused code", Severity.WARNING, "Type is never used");
    public static readonly IssueType UnusedMember = new IssueType("UnusedMember.Global", "Unused code", Severity.WARNING, "Type member is never used");
    private readonly System.Lazy<Dictionary<string, IssueType>> myTypes = new System.Lazy<Dictionary<string, IssueType>>(Load);

    public IEnumerable<IssueType> AllIssueTypes => myTypes.Value.Values;

    public IssueType GetIssueType(Diagnostic diagnostic) => myTypes.Value[diagnostic.Id];

    /// <summary>The C# and VB compilers' own lists of their diagnostics, with their titles.</summary>
    private static Dictionary<string, IssueType> Load()
    {
      var types = new Dictionary<string, IssueType>();
      Load(types, typeof(CSharpCompilation).Assembly, "Microsoft.CodeAnalysis.CSharp.CSharpResources", "Microsoft.CodeAnalysis.CSharp.ErrorCode", "CS", "D4");
      Load(types, typeof(VB.VisualBasicCompilation).Assembly, "Microsoft.CodeAnalysis.VisualBasic.VBResources", "Microsoft.CodeAnalysis.VisualBasic.ERRID", "BC", "D5");
      types[UnusedType.Id] = UnusedType;
      types[UnusedMember.Id] = UnusedMember;
      return types;
    }

    private static void Load(Dictionary<string, IssueType> types, Assembly assembly, string resourcesName, string codesName, string prefix, string format)
    {
      var resources = new ResourceManager(resourcesName, assembly);
      var codes = assembly.GetType(codesName);
      foreach (var name in Enum.GetNames(codes))
      {
        var value = (int)Enum.Parse(codes, name);
        var kind = name.Split('_')[0];
        if (value <= 0 || !(kind is "ERR" or "WRN" or "INF" or "HDN" or "FTL")) continue;
        var id = prefix + value.ToString(format);
        var (category, severity) = kind switch
        {
          "WRN" => ("Compiler Warnings", Severity.WARNING),
          "INF" => ("Compiler Messages", Severity.SUGGESTION),
          "HDN" => ("Compiler Messages", Severity.HINT),
          _ => ("Compiler Errors", Severity.ERROR),
        };
        var description = resources.GetString(name + "_Title") ?? resources.GetString(name) ?? name;
        types.TryAdd(id, new IssueType(id, category, severity, description));
      }
    }
  }

  /// <summary>The issue types of a solution and their severities in its settings.</summary>
  [SolutionComponent]
  public class IssueClasses
  {
    private readonly ISettingsStore mySettingsStore;

    public IssueClasses(ISettingsStore settingsStore, IssueTypesManager issueTypesManager, HighlightingOverlapResolverFactory overlapResolverFactory)
    {
      mySettingsStore = settingsStore;
      IssueTypesManager = issueTypesManager;
      OverlapResolverFactory = overlapResolverFactory;
    }

    public IssueTypesManager IssueTypesManager { get; }
    public HighlightingOverlapResolverFactory OverlapResolverFactory { get; }

    /// <summary>The severity a profile sets for the type, else the type's own.</summary>
    public Severity GetSeverity(IssueType type)
      => Enum.TryParse<Severity>(mySettingsStore.BindToContextTransient(null).GetValue("CodeInspection/Highlighting/InspectionSeverities/=" + type.Id), true, out var severity)
        ? severity : type.Severity;
  }

  public sealed class Key<T>
  {
  }

  public sealed class UserDataHolder
  {
    private readonly Dictionary<object, object> myData = new Dictionary<object, object>();
    public void PutData<T>(Key<T> key, T value) => myData[key] = value;
    public T GetData<T>(Key<T> key) => myData.TryGetValue(key, out var value) ? (T)value : default;
  }

  /// <summary>Inspects one file: the compiler's diagnostics, or the global warnings of the usage checker it is given.</summary>
  public sealed class InspectCodeDaemon
  {
    private readonly IssueClasses myIssueClasses;
    private readonly IPsiSourceFile mySourceFile;

    public InspectCodeDaemon(IssueClasses issueClasses, IPsiSourceFile sourceFile, FileImages.FileImages fileImages)
    {
      myIssueClasses = issueClasses;
      mySourceFile = sourceFile;
    }

    public UserDataHolder CustomData { get; } = new UserDataHolder();

    public void DoHighlighting(DaemonProcessKind kind, Action<IIssue> consumer)
    {
      var file = (ProjectFile)mySourceFile;
      var issues = kind == DaemonProcessKind.GLOBAL_WARNINGS
        ? (CustomData.GetData(SolutionAnalysisService.UsageCheckerInDaemonProcessKey)?.UnusedDeclarations(file) ?? Enumerable.Empty<(IssueType, string, Location)>())
          .Select(i => (i.Item1, i.Item2, i.Item3, false))
        : CompilerDiagnostics(file);
      foreach (var (type, message, location, asError) in issues)
      {
        var severity = myIssueClasses.GetSeverity(type);
        if (severity == Severity.DO_NOT_SHOW) continue;
        // A warning that the project makes an error is reported as one.
        if (asError) severity = Severity.ERROR;
        var position = location.GetLineSpan().StartLinePosition;
        consumer(new IssuePointer(type, severity, message, mySourceFile, new TextRange(location.SourceSpan.Start, location.SourceSpan.End),
          position.Line + 1, position.Character + 1));
      }
    }

    private IEnumerable<(IssueType, string, Location, bool)> CompilerDiagnostics(ProjectFile file)
    {
      var infos = file.Project.DiagnosticsOf(file)
        .Select(d => new HighlightingInfo(new DocumentRange(file, new TextRange(d.Location.SourceSpan.Start, d.Location.SourceSpan.End)), new CompilerHighlighting(d)))
        .ToList();
      var resolver = myIssueClasses.OverlapResolverFactory.Create(file, file);
      var hidden = new HashSet<HighlightingInfo>();
      if (resolver != null)
      {
        resolver.ResolveOverlappedPreviousHighlightings(infos, true, new DocumentRange(file, new TextRange(0, file.GetTextLength())),
          IHighlightingOverlapResolver.Layer.All, null, () => false, out var overlapped, out _);
        hidden.UnionWith(overlapped);
      }
      return infos.Where(i => !hidden.Contains(i)).Select(i =>
      {
        var diagnostic = ((CompilerHighlighting)i.Highlighting).Diagnostic;
        return (myIssueClasses.IssueTypesManager.GetIssueType(diagnostic), diagnostic.GetMessage(), diagnostic.Location, diagnostic.IsWarningAsError);
      });
    }

    private sealed class CompilerHighlighting : IRoslynDiagnosticHighlighting
    {
      public CompilerHighlighting(Diagnostic diagnostic) { Diagnostic = diagnostic; }
      public Diagnostic Diagnostic { get; }
      public bool IsSuppressed => Diagnostic.IsSuppressed;
      public string CompilerId => Diagnostic.Id;
    }
  }

  /// <summary>Which declarations nothing in the solution references, worked out once for all projects.</summary>
  public sealed class GlobalUsageChecker
  {
    private readonly System.Lazy<ILookup<string, (IssueType, string, Location)>> myUnused;

    public GlobalUsageChecker(ISolution solution)
    {
      myUnused = new System.Lazy<ILookup<string, (IssueType, string, Location)>>(() => Compute(solution));
    }

    internal IEnumerable<(IssueType, string, Location)> UnusedDeclarations(ProjectFile file) => myUnused.Value[file.Location.FullPath];

    private static string KeyOf(ISymbol symbol) => symbol.ContainingAssembly?.Name + "|" + DocumentationCommentId.CreateDeclarationId(symbol);

    /// <summary>A declaration counts as used when any target of any project uses it.</summary>
    private static ILookup<string, (IssueType, string, Location)> Compute(ISolution solution)
    {
      var used = new HashSet<string>();
      var declared = new List<ISymbol>();
      foreach (var target in solution.Projects.Cast<Project>().SelectMany(p => p.Targets))
      {
        var compilation = target.Compilation;
        var entryPoint = compilation.GetEntryPoint(default);
        foreach (var tree in target.Trees)
        {
          var model = compilation.GetSemanticModel(tree);
          foreach (var node in tree.GetRoot().DescendantNodes())
          {
            if (node is SimpleNameSyntax || node is BaseObjectCreationExpressionSyntax || node is ConstructorInitializerSyntax || node is PrimaryConstructorBaseTypeSyntax
                || node is VB.Syntax.SimpleNameSyntax || node is VB.Syntax.ObjectCreationExpressionSyntax)
            {
              var info = model.GetSymbolInfo(node);
              foreach (var symbol in info.CandidateSymbols.Prepend(info.Symbol).Where(s => s != null)) MarkUsed(symbol, used);
            }
            else if (node is MemberDeclarationSyntax || node is VariableDeclaratorSyntax
                     || node is VB.Syntax.TypeStatementSyntax || node is VB.Syntax.MethodBaseSyntax || node is VB.Syntax.ModifiedIdentifierSyntax)
            {
              var symbol = model.GetDeclaredSymbol(node);
              if (symbol is INamedTypeSymbol or IMethodSymbol or IPropertySymbol or IFieldSymbol or IEventSymbol && IsCandidate(symbol, entryPoint))
                declared.Add(symbol);
            }
          }
        }
      }

      return declared.Where(s => !used.Contains(KeyOf(s))).GroupBy(s => (KeyOf(s), s.Locations[0].SourceTree.FilePath, s.Locations[0].SourceSpan)).Select(g => g.First()).Select(s =>
      {
        var kind = s switch { INamedTypeSymbol => "Type", IMethodSymbol => "Method", IPropertySymbol => "Property", IFieldSymbol => "Field", _ => "Event" };
        return (s is INamedTypeSymbol ? IssueTypesManager.UnusedType : IssueTypesManager.UnusedMember, $"{kind} '{s.Name}' is never used", s.Locations[0]);
      }).ToLookup(x => x.Item3.SourceTree.FilePath);
    }

    private static void MarkUsed(ISymbol symbol, HashSet<string> used)
    {
      symbol = symbol is IMethodSymbol { ReducedFrom: { } reduced } ? reduced : symbol;
      if (symbol is IMethodSymbol { AssociatedSymbol: { } associated }) symbol = associated;
      if (symbol is not (INamedTypeSymbol or IMethodSymbol or IPropertySymbol or IFieldSymbol or IEventSymbol)) return;
      for (var s = symbol.OriginalDefinition; s != null && s is not INamespaceSymbol; s = s.ContainingSymbol)
        used.Add(KeyOf(s));
    }

    private static bool IsCandidate(ISymbol symbol, IMethodSymbol entryPoint)
    {
      if (symbol.DeclaredAccessibility == Accessibility.Private || symbol.IsImplicitlyDeclared || symbol.IsOverride || symbol.IsExtern
          || symbol.GetAttributes().Any() || symbol.ContainingType?.TypeKind is TypeKind.Interface or TypeKind.Enum)
        return false;
      if (symbol is INamedTypeSymbol type)
        return !type.GetMembers().Any(m => SymbolEqualityComparer.Default.Equals(m, entryPoint));
      if (symbol is IMethodSymbol method && (method.MethodKind != MethodKind.Ordinary || SymbolEqualityComparer.Default.Equals(method, entryPoint)))
        return false;
      if (symbol is IMethodSymbol { ExplicitInterfaceImplementations.Length: > 0 } || symbol is IPropertySymbol { ExplicitInterfaceImplementations.Length: > 0 })
        return false;
      return symbol.ContainingType == null || !symbol.ContainingType.AllInterfaces.SelectMany(i => i.GetMembers())
        .Any(m => SymbolEqualityComparer.Default.Equals(symbol.ContainingType.FindImplementationForInterfaceMember(m), symbol));
    }
  }

  /// <summary>Solution-wide analysis: analyses every file of the solution and keeps the issues in the issue set.</summary>
  [SolutionComponent]
  public class SolutionAnalysisService
  {
    public static readonly Key<GlobalUsageChecker> UsageCheckerInDaemonProcessKey = new Key<GlobalUsageChecker>();
    private readonly ISolution mySolution;
    private readonly IssueClasses myIssueClasses;
    private readonly FileImages.FileImages myFileImages;
    private readonly ILogger myLogger;

    public SolutionAnalysisService(ISolution solution, IssueClasses issueClasses, FileImages.FileImages fileImages, ILogger logger)
    {
      mySolution = solution;
      myIssueClasses = issueClasses;
      myFileImages = fileImages;
      myLogger = logger;
      UsageChecker = new GlobalUsageChecker(solution);
    }

    public bool Loaded { get; private set; }
    public GlobalUsageChecker UsageChecker { get; }

    /// <summary>
    /// Only sets the flag; no earlier results are read, so the issue set starts empty and is filled
    /// only by AnalyzeInvisibleFile.
    /// </summary>
    public bool Load() => Loaded = true;

    public IList<IPsiSourceFile> GetFilesToAnalyze(InterruptableOnProgress interruptable)
      => mySolution.Projects.Cast<Project>().SelectMany(p => p.Files).Cast<IPsiSourceFile>().ToList();

    public void AnalyzeInvisibleFile(IPsiSourceFile file)
    {
      var issueSet = SolutionAnalysisManager.GetInstance(mySolution).IssueSet;
      new InspectCodeDaemon(myIssueClasses, file, myFileImages).DoHighlighting(DaemonProcessKind.SOLUTION_ANALYSIS, issue => issueSet.Add(file, issue));
    }

    public void AllFilesAnalyzed() => myLogger.Verbose("Solution-wide analysis has analyzed {0} files", SolutionAnalysisManager.GetInstance(mySolution).IssueSet.FileCount);

    public IDisposable RunAnalysisCookie() => new Cookie();

    private sealed class Cookie : IDisposable
    {
      /// <summary>
      /// Disposing the cookie does nothing.
      /// </summary>
      public void Dispose() { }
    }
  }

  /// <summary>The issues that solution-wide analysis found, by file.</summary>
  public sealed class IssueSet
  {
    private readonly ConcurrentDictionary<IPsiSourceFile, List<IIssue>> myIssues = new ConcurrentDictionary<IPsiSourceFile, List<IIssue>>();
    public void Add(IPsiSourceFile file, IIssue issue) { var list = myIssues.GetOrAdd(file, _ => new List<IIssue>()); lock (list) list.Add(issue); }
    public IReadOnlyList<IIssue> Get(IPsiSourceFile file) { if (!myIssues.TryGetValue(file, out var list)) return Array.Empty<IIssue>(); lock (list) return list.ToList(); }
    public int FileCount => myIssues.Count;
  }

  public static class CollectInspectionResults
  {
    public static void CollectIssuesFromSolutionAnalysis(SolutionAnalysisManager manager, IssueSet issueSet, IPsiSourceFile file, Action<IssuePointer> consumer)
    {
      foreach (var issue in issueSet.Get(file)) consumer((IssuePointer)issue);
    }

    public static bool IsFileForGlobalAnalysis(IPsiSourceFile file) => file.GetLanguages().Any();

    public static void RunGlobalWarningsDaemon(ISolution solution, IProgressIndicator progress, IPsiSourceFile file, GlobalUsageChecker usageChecker,
      Action<IssuePointer> consumer)
    {
      var daemon = new InspectCodeDaemon(solution.GetComponent<IssueClasses>(), file, solution.GetComponent<FileImages.FileImages>());
      daemon.CustomData.PutData(SolutionAnalysisService.UsageCheckerInDaemonProcessKey, usageChecker);
      daemon.DoHighlighting(DaemonProcessKind.GLOBAL_WARNINGS, issue => consumer((IssuePointer)issue));
    }
  }

  /// <summary>Solution-wide analysis of a solution: holds its issue set.</summary>
  public class SolutionAnalysisManager
  {
    /// <summary>
    /// Every argument is ignored; the manager holds only its issue set.
    /// </summary>
    public SolutionAnalysisManager(ILogger logger, DataFlow.Lifetime lifetime, ISolution solution, DocumentManagers.DocumentManager documentManager,
      IShellLocks locks, FileImages.FileImages fileImages, StageIdManager stageIdManager, IssueClasses issueClasses, IPsiConfiguration psiConfiguration,
      SolutionAnalysisConfiguration sweaConfiguration, ISettingsStore settingsStore, DaemonResults daemonResults,
      AnalysisResultsManager analysisResultsManager, DaemonEnablePolicy enablePolicy, HighlightingResultsMap highlightingResultsMap,
      Application.changes.ChangeManager changeManager, DaemonExcludedFilesManager daemonExcludedFilesManager, Psi.Modules.IPsiModules psiModules,
      Psi.Caches.IPersistentIndexManager persistentIndexManager, Daemon.Impl.ProjectModelWrapper.DependencyManager dependencyManager, ISolutionAnalysisIndicator indicator)
    {
    }

    public static SolutionAnalysisManager GetInstance(ISolution solution) => solution.GetComponent<SolutionAnalysisManager>();
    public IssueSet IssueSet { get; } = new IssueSet();
  }

  /// <summary>Whether solution-wide analysis covers a file: when the settings turn it on for the solution.</summary>
  [SolutionComponent]
  public class DaemonEnablePolicy
  {
    private readonly ISettingsStore mySettingsStore;
    public DaemonEnablePolicy(ISettingsStore settingsStore) { mySettingsStore = settingsStore; }
    public bool IsSwaEnabled(IPsiSourceFile file)
      => mySettingsStore.BindToContextTransient(null).GetValue((HighlightingSettings s) => s.AnalysisEnabled) == AnalysisScope.SOLUTION;
  }

  /// <summary>The highlighting results of files; the analysis keeps its issues in the issue set at once, so there is nothing to sync.</summary>
  [SolutionComponent] public class HighlightingResultsMap { public void SyncUpdate() { } }
  public interface ISolutionAnalysisIndicator { }
  [SolutionComponent] public sealed class SolutionAnalysisIndicator : ISolutionAnalysisIndicator { }
  [SolutionComponent] public sealed class SolutionAnalysisConfiguration { }
  [SolutionComponent] public sealed class StageIdManager { }
  [SolutionComponent] public sealed class IssueStrings { }
  [SolutionComponent] public sealed class DaemonResults { }
  [SolutionComponent] public sealed class AnalysisResultsManager { }
  [SolutionComponent] public sealed class UpdatableTextRangesSources { }
}

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis.FileImages
{
  [SolutionComponent] public sealed class FileImages { }
}

namespace JetBrains.ReSharper.Daemon.UsageChecking
{
  public sealed class UsageCheckingService
  {
    public bool GetUnusedDeclarationsSupported(IPsiSourceFile file) => file.GetLanguages().Any();
  }

  [SolutionComponent]
  public sealed class UsageCheckingServiceManager
  {
    public UsageCheckingService GetService(PsiLanguageType language) => new UsageCheckingService();
  }
}
