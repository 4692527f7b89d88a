// Stand-in for the platform's project model and its MSBuild host: opens a .sln or one project file,
// evaluates the projects plainly (properties, SDK globbing, Compile items, references, target
// frameworks) and builds each project's Roslyn compilation. Not the platform's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.Platform.MsBuildHost.Models;
using JetBrains.Platform.MsBuildHost.ProjectModel;
using JetBrains.ProjectModel.BuildTools;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Interfaces;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.Diagnostic;
using JetBrains.ProjectModel.ProjectsHost.Impl;
using JetBrains.ProjectModel.ProjectsHost.MsBuild;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost.OutputAssemblies;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.ProjectModel.Search;
using JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost.Impl;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Util;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using NuGet.Frameworks;

namespace JetBrains.ProjectModel
{
  public interface IProjectModelElement
  {
    string Name { get; }
    void Accept(ProjectVisitor visitor);
  }

  public abstract class ProjectVisitor
  {
    public virtual void VisitSolution(ISolution solution) { }
    public virtual void VisitProject(IProject project) { }
    public virtual void VisitProjectFolder(IProjectFolder folder) { }
    public virtual void VisitProjectFile(IProjectFile projectFile) { }
  }

  /// <summary>Visits the solution's projects, their folders and files.</summary>
  public class RecursiveProjectVisitor : ProjectVisitor
  {
    public override void VisitSolution(ISolution solution) { foreach (var project in solution.Projects) project.Accept(this); }
    public override void VisitProject(IProject project) { foreach (var item in project.Items) item.Accept(this); }
    public override void VisitProjectFolder(IProjectFolder folder) { foreach (var item in folder.Items) item.Accept(this); }
  }

  [Flags] public enum DumpFlags { Default = 0, DumpStr = 1, DumpAssemblyReferences = 2 }

  public sealed class SolutionLifetimes
  {
    public SolutionLifetimes(Lifetime lifetime) { SolutionSolutionLifetime = lifetime; }
    public Lifetime SolutionSolutionLifetime { get; }
  }

  public interface ISolution : IProjectModelElement
  {
    FileSystemPath SolutionFilePath { get; }
    IShellLocks Locks { get; }
    SolutionLifetimes SolutionLifetimes { get; }
    IReadOnlyList<IProject> Projects { get; }
    T GetComponent<T>();
    void Dump(TextWriter writer, DumpFlags flags);
  }

  public interface IProjectFolder : IProjectModelElement
  {
    IReadOnlyList<IProjectModelElement> Items { get; }
  }

  public interface IProject : IProjectFolder, IProjectSearchDescriptor
  {
    FileSystemPath ProjectFileLocation { get; }
    TargetFrameworkId TargetFramework { get; }
    CSharpCompilation Compilation { get; }
  }

  public interface IProjectFile : IProjectModelElement
  {
    FileSystemPath Location { get; }
    IProject GetProject();
    bool IsValid();
  }

  public static class SolutionEx
  {
    public static IProject GetProjectByName(this ISolution solution, string name)
      => solution.Projects.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    public static IEnumerable<IProject> GetAllProjects(this ISolution solution) => solution.Projects;
    public static Lifetime GetLifetime(this ISolution solution) => solution.SolutionLifetimes.SolutionSolutionLifetime;
  }

  /// <summary>Chooses the target framework of each project, asking the providers first.</summary>
  [SolutionComponent]
  public sealed class ProjectContext
  {
    private readonly List<IProjectContextProvider> myProviders = new List<IProjectContextProvider>();
    public void AddProvider(Lifetime lifetime, IProjectContextProvider provider)
    {
      myProviders.Add(provider);
      lifetime.OnTermination(() => myProviders.Remove(provider));
    }

    public TargetFrameworkId ChooseTargetFramework(IProjectSearchDescriptor project, IReadOnlyList<TargetFrameworkId> available)
    {
      foreach (var provider in myProviders)
        if (provider.TryGetCurrentTargetFrameworkId(project, out _) is { } chosen)
          return available.FirstOrDefault(tf => tf.Framework.Equals(chosen.Framework)) ?? available.FirstOrDefault();
      return available.FirstOrDefault();
    }
  }

  internal sealed class Solution : ISolution
  {
    private readonly List<IProject> myProjects = new List<IProject>();
    public Solution(FileSystemPath path, IShellLocks locks, Lifetime lifetime)
    {
      SolutionFilePath = path;
      Locks = locks;
      SolutionLifetimes = new SolutionLifetimes(lifetime);
    }

    public ComponentContainer Container { get; set; }
    public string Name => "Solution";
    public FileSystemPath SolutionFilePath { get; }
    public IShellLocks Locks { get; }
    public SolutionLifetimes SolutionLifetimes { get; }
    public IReadOnlyList<IProject> Projects => myProjects;
    public void Add(IProject project) => myProjects.Add(project);
    public T GetComponent<T>() => Container.GetComponent<T>();
    public void Accept(ProjectVisitor visitor) => visitor.VisitSolution(this);

    public void Dump(TextWriter writer, DumpFlags flags)
    {
      writer.WriteLine("Solution {0}", SolutionFilePath);
      foreach (Project project in myProjects)
      {
        writer.WriteLine("  Project {0} ({1}) {2}", project.Name, project.ProjectFileLocation, project.TargetFramework?.GetUIPresentation());
        writer.WriteLine("    Language version {0}; constants {1}", project.ParseOptions.LanguageVersion.ToDisplayString(),
          string.Join(";", project.ParseOptions.PreprocessorSymbolNames));
        foreach (var file in project.Files) writer.WriteLine("    File {0}", file.Location);
        if ((flags & DumpFlags.DumpAssemblyReferences) != 0)
          foreach (var reference in project.ProjectReferences) writer.WriteLine("    Project reference {0}", reference.Name);
      }
    }
  }

  internal class ProjectFolder : IProjectFolder
  {
    private readonly List<IProjectModelElement> myItems = new List<IProjectModelElement>();
    public ProjectFolder(string name) { Name = name; }
    public string Name { get; }
    public IReadOnlyList<IProjectModelElement> Items => myItems;
    public virtual void Accept(ProjectVisitor visitor) => visitor.VisitProjectFolder(this);

    public ProjectFolder GetOrCreateFolder(string name)
    {
      var folder = myItems.OfType<ProjectFolder>().FirstOrDefault(f => f.Name == name);
      if (folder == null) myItems.Add(folder = new ProjectFolder(name));
      return folder;
    }

    public void Add(IProjectModelElement item) => myItems.Add(item);
  }

  /// <summary>A C# project and its compilation.</summary>
  internal sealed class Project : ProjectFolder, IProject
  {
    private readonly System.Lazy<CSharpCompilation> myCompilation;
    private readonly System.Lazy<ILookup<SyntaxTree, Diagnostic>> myDiagnostics;
    private static readonly System.Lazy<MetadataReference[]> ourFrameworkReferences = new System.Lazy<MetadataReference[]>(() =>
    {
      var directory = Path.GetDirectoryName(typeof(object).Assembly.Location);
      return ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
        .Where(p => Path.GetDirectoryName(p) == directory).OrderBy(p => p).Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToArray();
    });

    public Project(string name, FileSystemPath location) : base(name)
    {
      ProjectFileLocation = location;
      myCompilation = new System.Lazy<CSharpCompilation>(() => CSharpCompilation.Create(AssemblyName,
        Files.Select(f => f.SyntaxTree).Concat(ExtraTrees),
        ourFrameworkReferences.Value.Concat(ProjectReferences.Select(p => p.Compilation.ToMetadataReference())), CompilationOptions));
      myDiagnostics = new System.Lazy<ILookup<SyntaxTree, Diagnostic>>(() =>
        Compilation.GetDiagnostics().Where(d => d.Location.IsInSource).ToLookup(d => d.Location.SourceTree));
    }

    public FileSystemPath ProjectFileLocation { get; }
    public string AssemblyName { get; set; }
    public TargetFrameworkId TargetFramework { get; set; }
    public CSharpParseOptions ParseOptions { get; set; }
    public CSharpCompilationOptions CompilationOptions { get; set; }
    public List<ProjectFile> Files { get; } = new List<ProjectFile>();
    public List<SyntaxTree> ExtraTrees { get; } = new List<SyntaxTree>();
    public List<Project> ProjectReferences { get; } = new List<Project>();
    public CSharpCompilation Compilation => myCompilation.Value;
    public IEnumerable<Diagnostic> DiagnosticsOf(SyntaxTree tree) => myDiagnostics.Value[tree];
    public override void Accept(ProjectVisitor visitor) => visitor.VisitProject(this);
  }

  /// <summary>A source file of a project; also its PSI source file.</summary>
  internal sealed class ProjectFile : IProjectFile, IPsiSourceFile, IDocument
  {
    private readonly System.Lazy<SyntaxTree> myTree;
    public ProjectFile(Project project, FileSystemPath location)
    {
      Project = project;
      Location = location;
      myTree = new System.Lazy<SyntaxTree>(() =>
        CSharpSyntaxTree.ParseText(Microsoft.CodeAnalysis.Text.SourceText.From(File.ReadAllText(location.FullPath)), project.ParseOptions, location.FullPath));
    }

    public Project Project { get; }
    public FileSystemPath Location { get; }
    public SyntaxTree SyntaxTree => myTree.Value;
    public string Name => Location.Name;
    public string DisplayName => Project.Name + "/" + Location.MakeRelativeTo(Project.ProjectFileLocation.Directory);
    public IProject GetProject() => Project;
    public bool IsValid() => Location.ExistsFile;
    public void Accept(ProjectVisitor visitor) => visitor.VisitProjectFile(this);
    public IProjectFile ToProjectFile() => this;
    public IPsiSourceFile ToSourceFile() => this;
    public string GetPersistentID() => Location.FullPath;
    public object ResolveContext => Project;
    public IEnumerable<PsiLanguageType> GetLanguages() => new[] { (PsiLanguageType)ReSharper.Psi.CSharp.CSharpLanguage.Instance };
    public IDocument Document => this;
    public int GetTextLength() => SyntaxTree.Length;
  }

  /// <summary>Reads solutions and projects the way a plain MSBuild evaluation would.</summary>
  internal sealed class SolutionLoader
  {
    private static readonly Regex ourProjectLine = new Regex("^Project\\(\"[^\"]*\"\\)\\s*=\\s*\"([^\"]*)\"\\s*,\\s*\"([^\"]*)\"", RegexOptions.Multiline);
    private readonly ComponentContainer myContainer;
    private readonly Solution mySolution;
    private readonly ILogger myLogger;
    private readonly Dictionary<string, (Project project, XElement root, ProjectMark mark)> myLoaded =
      new Dictionary<string, (Project, XElement, ProjectMark)>(StringComparer.OrdinalIgnoreCase);
    private bool myDiagnostic;

    public SolutionLoader(ComponentContainer container, Solution solution, ILogger logger)
    {
      myContainer = container;
      mySolution = solution;
      myLogger = logger;
    }

    public void Load()
    {
      var session = new MsBuildProjectModelSession();
      myContainer.GetComponent<MsBuildSessionHolder>().SessionProperty.SetValue(session);
      myDiagnostic = session.Connection.ProtocolModel.LoggingLevel.Value == RdLoggingLevel.Diagnostic;

      var path = mySolution.SolutionFilePath;
      var projects = path.ExtensionNoDot.Equals("sln", StringComparison.OrdinalIgnoreCase)
        ? ourProjectLine.Matches(File.ReadAllText(path.FullPath)).Select(m => (name: m.Groups[1].Value, file: path.Directory.Combine(m.Groups[2].Value)))
          .Where(p => p.file.ExtensionNoDot.EndsWith("proj", StringComparison.OrdinalIgnoreCase)).ToList()
        : new List<(string name, FileSystemPath file)> { (path.NameWithoutExtension, path) };

      var errors = myContainer.GetAll(typeof(LoadErrorConsumerBase)).Cast<LoadErrorConsumerBase>().ToList();
      var failed = new Dictionary<string, ProjectMark>(StringComparer.OrdinalIgnoreCase);
      foreach (var (name, file) in projects)
      {
        var mark = new ProjectMark(name, file);
        try
        {
          var root = XDocument.Load(file.FullPath).Root;
          var project = new Project(name, file);
          myLoaded[file.FullPath] = (project, root, mark);
        }
        catch (Exception e) when (e is IOException || e is System.Xml.XmlException || e is UnauthorizedAccessException)
        {
          failed[file.FullPath] = mark;
          errors.ForEach(c => c.Consume(mark, new IProjectLoadError[] { new LoadError($"Project '{name}' can't be loaded: {e.Message}") }));
        }
      }

      foreach (var (project, root, _) in myLoaded.Values.ToList())
        Evaluate(project, root, failed);
      foreach (var (project, _, _) in myLoaded.Values)
        mySolution.Add(project);
      if (projects.Count == 0)
        errors.ForEach(c => c.Consume(new SolutionMark(path), new LoadError($"No projects were found in {path}")));
    }

    private void Evaluate(Project project, XElement root, IReadOnlyDictionary<string, ProjectMark> failed)
    {
      var directory = project.ProjectFileLocation.Directory;
      var sdkStyle = root.Attribute("Sdk") != null || root.Elements().Any(e => e.Name.LocalName == "Sdk");
      var configuration = myContainer.GetComponent<DefaultActiveConfigurationManager>().ActiveConfigurationAndPlatform.Value;
      var global = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
        ["Configuration"] = string.IsNullOrEmpty(configuration?.Configuration) ? "Debug" : configuration.Configuration,
        ["Platform"] = string.IsNullOrEmpty(configuration?.Platform) ? "AnyCPU" : configuration.Platform,
        ["MSBuildProjectDirectory"] = directory.FullPath,
        ["MSBuildProjectName"] = project.Name,
      };
      foreach (var pair in myContainer.GetComponent<MsBuildUserProfileBase>().GlobalProperties) global[pair.Key] = pair.Value;
      var properties = new Dictionary<string, string>(global, StringComparer.OrdinalIgnoreCase);
      if (sdkStyle)
        properties["DefineConstants"] = "TRACE;" + (properties["Configuration"].Equals("Debug", StringComparison.OrdinalIgnoreCase) ? "DEBUG" : properties["Configuration"].ToUpperInvariant());

      string Expand(string text) => Regex.Replace(text ?? "", @"\$\((\w+)\)", m => properties.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
      bool Holds(XElement element)
      {
        var condition = (string)element.Attribute("Condition");
        if (string.IsNullOrWhiteSpace(condition)) return true;
        var match = Regex.Match(Expand(condition), @"^\s*'([^']*)'\s*(==|!=)\s*'([^']*)'\s*$");
        return !match.Success || (string.Equals(match.Groups[1].Value.Trim(), match.Groups[3].Value.Trim(), StringComparison.OrdinalIgnoreCase) == (match.Groups[2].Value == "=="));
      }

      foreach (var group in root.Elements().Where(e => e.Name.LocalName == "PropertyGroup" && Holds(e)))
        foreach (var property in group.Elements().Where(e => Holds(e) && !global.ContainsKey(e.Name.LocalName)))
          properties[property.Name.LocalName] = Expand(property.Value).Trim();

      var frameworks = (properties.TryGetValue("TargetFrameworks", out var tfs) && tfs != "" ? tfs : properties.GetValueOrDefault("TargetFramework") ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(tf => TargetFrameworkId.Create(tf, null)).ToList();
      project.TargetFramework = myContainer.GetComponent<ProjectContext>().ChooseTargetFramework(project, frameworks);

      var constants = Expand(properties.GetValueOrDefault("DefineConstants")).Split(';', ',').Select(c => c.Trim()).Where(c => c != "").ToList();
      if (project.TargetFramework != null) constants.AddRange(project.TargetFramework.PreprocessorSymbols());
      var languageLevel = myContainer.GetComponent<CSharpLanguageLevelProjectProperty>().GetLanguageLevel(project, properties.GetValueOrDefault("LangVersion"));
      project.ParseOptions = new CSharpParseOptions(languageLevel, DocumentationMode.Parse, SourceCodeKind.Regular, constants.Distinct());

      var outputType = properties.GetValueOrDefault("OutputType") ?? "Library";
      project.AssemblyName = properties.GetValueOrDefault("AssemblyName") is { Length: > 0 } assemblyName ? assemblyName : project.Name;
      project.CompilationOptions = new CSharpCompilationOptions(
          outputType.Equals("Exe", StringComparison.OrdinalIgnoreCase) || outputType.Equals("WinExe", StringComparison.OrdinalIgnoreCase)
            ? OutputKind.ConsoleApplication : OutputKind.DynamicallyLinkedLibrary,
          reportSuppressedDiagnostics: true,
          nullableContextOptions: Enum.TryParse<NullableContextOptions>(properties.GetValueOrDefault("Nullable"), true, out var nullable) ? nullable : NullableContextOptions.Disable,
          allowUnsafe: string.Equals(properties.GetValueOrDefault("AllowUnsafeBlocks"), "true", StringComparison.OrdinalIgnoreCase),
          warningLevel: int.TryParse(properties.GetValueOrDefault("WarningLevel"), out var level) ? level : 4);
      if (sdkStyle && string.Equals(properties.GetValueOrDefault("ImplicitUsings"), "enable", StringComparison.OrdinalIgnoreCase))
        project.ExtraTrees.Add(CSharpSyntaxTree.ParseText(
          "global using global::System; global using global::System.Collections.Generic; global using global::System.IO; global using global::System.Linq; " +
          "global using global::System.Net.Http; global using global::System.Threading; global using global::System.Threading.Tasks;", project.ParseOptions, "ImplicitUsings.g.cs"));

      var files = new List<string>();
      if (sdkStyle && !string.Equals(properties.GetValueOrDefault("EnableDefaultCompileItems"), "false", StringComparison.OrdinalIgnoreCase))
        files.AddRange(Directory.EnumerateFiles(directory.FullPath, "*.cs", SearchOption.AllDirectories)
          .Where(f => !Regex.IsMatch(Path.GetRelativePath(directory.FullPath, f).Replace('\\', '/'), "^(bin|obj)/", RegexOptions.IgnoreCase)));
      foreach (var item in root.Elements().Where(e => e.Name.LocalName == "ItemGroup" && Holds(e)).Elements().Where(e => e.Name.LocalName == "Compile" && Holds(e)))
      {
        var matching = (string pattern) => Glob(directory, Expand(pattern));
        if ((string)item.Attribute("Include") is { } include) files.AddRange(include.Split(';').SelectMany(matching));
        if ((string)item.Attribute("Remove") is { } remove) files = files.Except(remove.Split(';').SelectMany(matching), StringComparer.OrdinalIgnoreCase).ToList();
      }

      foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.Ordinal))
      {
        var projectFile = new ProjectFile(project, FileSystemPath.Parse(file));
        project.Files.Add(projectFile);
        var relative = Path.GetRelativePath(directory.FullPath, file).Replace('\\', '/').Split('/');
        relative.Take(relative.Length - 1).Aggregate((ProjectFolder)project, (folder, name) => folder.GetOrCreateFolder(name)).Add(projectFile);
      }

      var notifications = myContainer.GetAll(typeof(ProjectToOutputAssemblyNotification)).Cast<ProjectToOutputAssemblyNotification>().ToList();
      foreach (var reference in root.Elements().Where(e => e.Name.LocalName == "ItemGroup").Elements().Where(e => e.Name.LocalName == "ProjectReference"))
      {
        var referenced = directory.Combine(Expand((string)reference.Attribute("Include")));
        if (myLoaded.TryGetValue(referenced.FullPath, out var target))
          project.ProjectReferences.Add(target.project);
        else
          notifications.ForEach(n => n.Notify(failed.TryGetValue(referenced.FullPath, out var mark) ? mark : ProjectMark.CreateExternal(referenced.NameWithoutExtension), null));
      }

      if (myDiagnostic)
        myLogger.Verbose("Evaluated project {0}: target framework {1}, configuration {2}, constants {3}, {4} files", project.Name,
          project.TargetFramework?.GetUIPresentation(), properties["Configuration"], string.Join(";", project.ParseOptions.PreprocessorSymbolNames), project.Files.Count);
    }

    private static IEnumerable<string> Glob(FileSystemPath directory, string pattern)
    {
      pattern = pattern.Trim().Replace('\\', '/');
      if (pattern.IndexOfAny(new[] { '*', '?' }) < 0) return new[] { directory.Combine(pattern).FullPath };
      var wildcard = new PathWildcard(pattern);
      return Directory.EnumerateFiles(directory.FullPath, "*", SearchOption.AllDirectories)
        .Where(f => wildcard.Matches(Path.GetRelativePath(directory.FullPath, f).Replace('\\', '/')));
    }
  }

  public sealed class LoadError : IProjectLoadError, ISolutionLoadError
  {
    public LoadError(string text) { PresentableText = text; }
    public string PresentableText { get; }
  }
}

namespace JetBrains.ProjectModel.ProjectsHost
{
  public interface IProjectMark { string Name { get; } }
  public interface ISolutionMark { }
}

namespace JetBrains.ProjectModel.ProjectsHost.Impl
{
  /// <summary>A project of the solution; a project outside it gets another kind of mark.</summary>
  public class ProjectMark : IProjectMark
  {
    public ProjectMark(string name, FileSystemPath location) { Name = name; }
    public string Name { get; }
    internal static IProjectMark CreateExternal(string name) => new ExternalProjectMark(name);
    private sealed class ExternalProjectMark : IProjectMark { public ExternalProjectMark(string name) { Name = name; } public string Name { get; } }
  }

  public sealed class SolutionMark : ISolutionMark
  {
    public SolutionMark(FileSystemPath location) { }
  }

  public abstract class LoadErrorConsumerBase
  {
    public abstract void Consume(ISolutionMark solutionMark, Diagnostic.ISolutionLoadError error);
    public abstract void Consume(IProjectMark projectMark, ICollection<Diagnostic.IProjectLoadError> errors);
  }
}

namespace JetBrains.ProjectModel.ProjectsHost.Diagnostic
{
  public interface IProjectLoadError { string PresentableText { get; } }
  public interface ISolutionLoadError { string PresentableText { get; } }
}

namespace JetBrains.ProjectModel.ProjectsHost.SolutionHost.OutputAssemblies
{
  /// <summary>Told when a referenced project can't be used, with its output assembly when there is one.</summary>
  public abstract class ProjectToOutputAssemblyNotification
  {
    public abstract void Notify(IProjectMark projectMark, FileSystemPath outputAssemblyPath);
  }
}

namespace JetBrains.ProjectModel.ProjectsHost.MsBuild
{
  /// <summary>The MSBuild properties and targets of the user.</summary>
  public abstract class MsBuildUserProfileBase
  {
    public abstract IReadOnlyDictionary<string, string> GlobalProperties { get; }
    public abstract IReadOnlyCollection<string> TargetsForReferences { get; }
    public abstract IReadOnlyCollection<string> TargetsForItems { get; }
  }
}

namespace JetBrains.Platform.MsBuildHost.Models
{
  public enum RdLoggingLevel { Info, Diagnostic }

  public sealed class MsBuildProtocolModel
  {
    public IProperty<RdLoggingLevel> LoggingLevel { get; } = new Property<RdLoggingLevel>("LoggingLevel");
  }
}

namespace JetBrains.Platform.MsBuildHost.ProjectModel
{
  public sealed class MsBuildConnection
  {
    public MsBuildProtocolModel ProtocolModel { get; } = new MsBuildProtocolModel();
    public void Execute(Action action) => action();
  }

  /// <summary>A session of project evaluation; its logging level says how much the loader tells.</summary>
  public sealed class MsBuildProjectModelSession
  {
    public MsBuildConnection Connection { get; } = new MsBuildConnection();
  }

  [JetBrains.ProjectModel.SolutionComponent]
  public sealed class MsBuildSessionHolder
  {
    public IProperty<MsBuildProjectModelSession> SessionProperty { get; } = new Property<MsBuildProjectModelSession>("Session");
  }
}

namespace JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations
{
  public sealed class SolutionConfigurationAndPlatform
  {
    public SolutionConfigurationAndPlatform(string configuration, string platform) { Configuration = configuration; Platform = platform; }
    public string Configuration { get; }
    public string Platform { get; }
  }
}

namespace JetBrains.ProjectModel.ProjectsHost.SolutionHost.Impl
{
  [SolutionComponent]
  public class DefaultActiveConfigurationManager
  {
    public DefaultActiveConfigurationManager(Lifetime lifetime) { }
    public IProperty<SolutionConfigurationAndPlatform> ActiveConfigurationAndPlatform { get; } =
      new Property<SolutionConfigurationAndPlatform>("ActiveConfigurationAndPlatform");
  }

  [ShellComponent]
  public class SolutionHostLoadTasksSchedulerProvider
  {
    public SolutionHostLoadTasksSchedulerProvider(IShellLocks locks) { }
    public virtual Tasks.ISolutionLoadTasksScheduler GetTasksScheduler() => new Application.Threading.TaskScheduler.SolutionLoadTasksSchedulerSync(null);
  }

  /// <summary>Opens and closes the solution: its container, components and project model.</summary>
  [ShellComponent]
  public class SolutionHostManager
  {
    private readonly IComponentContainer myShell;
    private readonly PartCatalog myCatalog;
    private readonly IShellLocks myLocks;
    private readonly ILogger myLogger;
    private readonly SolutionHostLoadTasksSchedulerProvider mySchedulerProvider;
    private LifetimeDefinition mySolutionLifetime;

    public SolutionHostManager(Lifetime lifetime, IComponentContainer shell, PartCatalog catalog, IShellLocks locks, ILogger logger,
      SolutionHostLoadTasksSchedulerProvider schedulerProvider)
    {
      myShell = shell;
      myCatalog = catalog;
      myLocks = locks;
      myLogger = logger;
      mySchedulerProvider = schedulerProvider;
    }

    public ISolution CurrentSolution { get; private set; }

    public void OpenSolution(FileSystemPath path, object parameters)
    {
      mySolutionLifetime = new LifetimeDefinition(((ComponentContainer)myShell).Lifetime);
      var solution = new Solution(path, myLocks, mySolutionLifetime.Lifetime);
      var container = new ComponentContainer("Solution", (ComponentContainer)myShell, mySolutionLifetime.Lifetime, myCatalog.Components(Application.ComponentLevel.Solution));
      solution.Container = container;
      container.Register(solution);
      container.Register(mySchedulerProvider.GetTasksScheduler());
      try
      {
        container.Compose();
        new SolutionLoader(container, solution, myLogger).Load();
        foreach (ISolutionCaches caches in container.GetAll(typeof(ISolutionCaches))) _ = caches.CachesDirectory;
        CurrentSolution = solution;
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException)
      {
        myLogger.Error(e.Message);
        mySolutionLifetime.Terminate();
      }
    }

    public bool CloseSolution()
    {
      if (CurrentSolution == null) return false;
      CurrentSolution = null;
      mySolutionLifetime.Terminate();
      return true;
    }
  }
}

namespace JetBrains.ProjectModel.Impl.Sdk
{
  public interface ISdkManager { void Dump(TextWriter writer); }

  /// <summary>The .NET SDKs beside the running runtime.</summary>
  [ShellComponent]
  public sealed class SdkManager : ISdkManager
  {
    public static string DotnetRoot => Path.GetFullPath(Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "../../.."));

    public static IEnumerable<string> SdkDirectories
      => Directory.Exists(Path.Combine(DotnetRoot, "sdk")) ? Directory.GetDirectories(Path.Combine(DotnetRoot, "sdk")).OrderBy(d => d) : Enumerable.Empty<string>();

    public void Dump(TextWriter writer)
    {
      writer.WriteLine("dotnet root: {0}", DotnetRoot);
      foreach (var sdk in SdkDirectories) writer.WriteLine("  SDK {0}", Path.GetFileName(sdk));
    }
  }
}

namespace JetBrains.ProjectModel.BuildTools
{
  public interface IBuildTool
  {
    Version2 Version { get; }
    FileSystemPath Directory { get; }
  }

  public sealed class BuildToolEnvironment { public static readonly BuildToolEnvironment EmptyEnvironment = new BuildToolEnvironment(); }

  /// <summary>The MSBuild toolsets of the installed .NET SDKs.</summary>
  [ShellComponent]
  public sealed class BuildToolContainer
  {
    private readonly List<IBuildTool> myTools = Impl.Sdk.SdkManager.SdkDirectories
      .Where(d => File.Exists(Path.Combine(d, "MSBuild.dll")))
      .Select(d => (IBuildTool)new BuildTool(Version2.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(d, "MSBuild.dll")).FileVersion), FileSystemPath.Parse(d)))
      .Where(t => t.Version != null).ToList();

    public IBuildTool FromToolsetVersion(Version2 version, FileSystemPath path, BuildToolEnvironment environment)
      => version == null ? null : myTools.Where(t => t.Version.Major == version.Major && t.Version.Minor == version.Minor).OrderByDescending(t => t.Version).FirstOrDefault();

    public IBuildTool GetHighest(BuildToolEnvironment environment) => myTools.OrderByDescending(t => t.Version).FirstOrDefault();

    private sealed class BuildTool : IBuildTool
    {
      public BuildTool(Version2 version, FileSystemPath directory) { Version = version; Directory = directory; }
      public Version2 Version { get; }
      public FileSystemPath Directory { get; }
    }
  }

  public interface ISolutionToolset
  {
    IBuildTool CurrentBuildTool { get; }
    DataFlow.ISimpleSignal Changed { get; }
  }

  /// <summary>The toolset of a solution when nothing better is loaded: the highest one.</summary>
  [SolutionInstanceComponent]
  public sealed class DefaultSolutionToolsetStub : ISolutionToolset
  {
    public DefaultSolutionToolsetStub(Lifetime lifetime, BuildToolContainer container)
    {
      CurrentBuildTool = container.GetHighest(BuildToolEnvironment.EmptyEnvironment);
      Changed = new SimpleSignal(lifetime, "DefaultSolutionToolsetStub.Changed");
    }
    public IBuildTool CurrentBuildTool { get; }
    public DataFlow.ISimpleSignal Changed { get; }
  }
}

namespace JetBrains.ProjectModel.Search
{
  public interface IProjectSearchDescriptor { }
}

namespace JetBrains.ProjectModel.Interfaces
{
  public interface IProjectContextProvider
  {
    ISignal<IProjectSearchDescriptor> ContextChanged { get; }
    TargetFrameworkId TryGetCurrentTargetFrameworkId(IProjectSearchDescriptor projectSearchDescriptor, out bool isAutomatic);
    bool TrySetCurrentTargetFrameworkId(IProjectSearchDescriptor projectSearchDescriptor, TargetFrameworkId targetFrameworkId);
  }
}

namespace JetBrains.Util.Dotnet.TargetFrameworkIds
{
  /// <summary>A target framework, as NuGet names it.</summary>
  public sealed class TargetFrameworkId
  {
    private TargetFrameworkId(NuGetFramework framework) { Framework = framework; }
    public NuGetFramework Framework { get; }
    public static TargetFrameworkId Create(string name, string platform) => new TargetFrameworkId(NuGetFramework.ParseFolder(name));
    public string GetUIPresentation() => Framework.GetShortFolderName();

    /// <summary>The constants the SDK defines for the framework, such as NET8_0 and NET8_0_OR_GREATER.</summary>
    public IEnumerable<string> PreprocessorSymbols()
    {
      var family = Framework.Framework == FrameworkConstants.FrameworkIdentifiers.NetCoreApp
        ? (Framework.Version.Major >= 5 ? "NET" : "NETCOREAPP")
        : Framework.Framework == FrameworkConstants.FrameworkIdentifiers.NetStandard ? "NETSTANDARD" : "NET";
      if (Framework.IsUnsupported) yield break;
      yield return family == "NET" && Framework.Framework == FrameworkConstants.FrameworkIdentifiers.Net ? "NETFRAMEWORK" : family;
      if (Framework.Framework == FrameworkConstants.FrameworkIdentifiers.NetCoreApp && Framework.Version.Major >= 5) yield return "NETCOREAPP";
      var version = Framework.Framework == FrameworkConstants.FrameworkIdentifiers.Net
        ? Framework.GetShortFolderName().Substring(3) : $"{Framework.Version.Major}_{Framework.Version.Minor}";
      yield return $"{(Framework.Framework == FrameworkConstants.FrameworkIdentifiers.Net ? "NET" : family)}{version}";
    }
  }

  public static class TargetFrameworkIdEx
  {
    public static bool IsNullOrDefault(this TargetFrameworkId id) => id == null || id.Framework.IsUnsupported;
  }
}

namespace JetBrains.ProjectModel.Properties.CSharp
{
  /// <summary>The C# language level of a project: its LangVersion, else the default level.</summary>
  public abstract class CSharpLanguageLevelProjectProperty
  {
    protected CSharpLanguageLevelProjectProperty(Lifetime lifetime, Application.Settings.ISettingsStore settingsStore, IShellLocks locks,
      Settings.Storages.ProjectSettingsStorageComponent projectSettings, Properties.ProjectPropertiesListener projectPropertiesListener,
      Persistence.PersistentProjectItemProperties persistentProjectItemProperties) { }

    protected abstract ReSharper.Psi.CSharp.CSharpLanguageLevel GetDefaultLanguageLevel(IProject project);

    public LanguageVersion GetLanguageLevel(IProject project, string langVersion)
    {
      if (!string.IsNullOrEmpty(langVersion) && LanguageVersionFacts.TryParse(langVersion, out var version)) return version;
      return GetDefaultLanguageLevel(project) switch
      {
        ReSharper.Psi.CSharp.CSharpLanguageLevel.CSharp50 => LanguageVersion.CSharp5,
        ReSharper.Psi.CSharp.CSharpLanguageLevel.CSharp60 => LanguageVersion.CSharp6,
        _ => LanguageVersion.Default,
      };
    }
  }
}

namespace JetBrains.ProjectModel.Properties.VB
{
  public abstract class VBLanguageLevelProjectProperty
  {
    protected VBLanguageLevelProjectProperty(Lifetime lifetime, Application.Settings.ISettingsStore settingsStore, IShellLocks locks,
      Settings.Storages.ProjectSettingsStorageComponent projectSettings, Properties.ProjectPropertiesListener projectPropertiesListener,
      Persistence.PersistentProjectItemProperties persistentProjectItemProperties) { }

    protected abstract ReSharper.Psi.VB.VBLanguageLevel GetDefaultLanguageLevel(IProject project);
  }
}
