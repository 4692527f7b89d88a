// Stand-in for the platform's project model and its MSBuild host: opens a .sln or one project file,
// has MSBuild evaluate each project for each of its target frameworks and builds a Roslyn compilation
// for each. Not the platform's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Util;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Exceptions;
using Microsoft.Build.Execution;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using NuGet.Frameworks;
using VB = global::Microsoft.CodeAnalysis.VisualBasic;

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
    IEnumerable<Compilation> Compilations { get; }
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

  /// <summary>Chooses the target frameworks of each project: the one a provider asks for, else all.</summary>
  [SolutionComponent]
  public sealed class ProjectContext
  {
    private readonly List<IProjectContextProvider> myProviders = new List<IProjectContextProvider>();
    public void AddProvider(Lifetime lifetime, IProjectContextProvider provider)
    {
      myProviders.Add(provider);
      lifetime.OnTermination(() => myProviders.Remove(provider));
    }

    public IReadOnlyList<TargetFrameworkId> ChooseTargetFrameworks(IProjectSearchDescriptor project, IReadOnlyList<TargetFrameworkId> available)
    {
      foreach (var provider in myProviders)
        if (provider.TryGetCurrentTargetFrameworkId(project, out _) is { } chosen)
          return new[] { available.FirstOrDefault(tf => tf.Framework.Equals(chosen.Framework)) ?? available[0] };
      return available;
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
    public string Name => SolutionFilePath.NameWithoutExtension;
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
        writer.WriteLine("  Project {0} ({1})", project.Name, project.ProjectFileLocation);
        foreach (var target in project.Targets)
        {
          writer.WriteLine("    Target {0}: language version {1}; constants {2}", target.TargetFramework?.GetUIPresentation(),
            target.ParseOptions is CSharpParseOptions options ? options.LanguageVersion.ToDisplayString() : VB.LanguageVersionFacts.ToDisplayString(((VB.VisualBasicParseOptions)target.ParseOptions).LanguageVersion), string.Join(";", target.ParseOptions.PreprocessorSymbolNames));
          foreach (var tree in target.Trees) writer.WriteLine("      File {0}", tree.FilePath);
          if ((flags & DumpFlags.DumpAssemblyReferences) != 0)
            foreach (var reference in target.References) writer.WriteLine("      Project reference {0}", reference.Compilation.AssemblyName);
        }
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

  /// <summary>A C# or VB project: its files and, for each of its target frameworks, a compilation.</summary>
  internal sealed class Project : ProjectFolder, IProject
  {
    private readonly Dictionary<string, ProjectFile> myFiles = new Dictionary<string, ProjectFile>(StringComparer.OrdinalIgnoreCase);
    public Project(string name, FileSystemPath location) : base(name) { ProjectFileLocation = location; }

    public FileSystemPath ProjectFileLocation { get; }
    public bool IsVisualBasic => ProjectFileLocation.ExtensionNoDot.Equals("vbproj", StringComparison.OrdinalIgnoreCase);
    public List<ProjectTarget> Targets { get; } = new List<ProjectTarget>();
    /// <summary>Every target framework of the project, inspected or not: references resolve to the nearest of them.</summary>
    public List<ProjectTarget> AllTargets { get; } = new List<ProjectTarget>();
    public IEnumerable<ProjectFile> Files => myFiles.Values;
    public IEnumerable<Compilation> Compilations => Targets.Select(t => t.Compilation);
    public override void Accept(ProjectVisitor visitor) => visitor.VisitProject(this);

    public ProjectFile GetOrAddFile(FileSystemPath location)
    {
      if (myFiles.TryGetValue(location.FullPath, out var file)) return file;
      myFiles[location.FullPath] = file = new ProjectFile(this, location);
      var relative = Path.GetRelativePath(ProjectFileLocation.Directory.FullPath, location.FullPath).Replace('\\', '/').Split('/');
      relative.Take(relative.Length - 1).Aggregate((ProjectFolder)this, (folder, name) => folder.GetOrCreateFolder(name)).Add(file);
      return file;
    }

    /// <summary>The file's diagnostics under every target that compiles it; one found identically under several targets counts once,
    /// unsuppressed when it is so under any of them.</summary>
    public IEnumerable<Diagnostic> DiagnosticsOf(ProjectFile file)
      => Targets.Where(t => file.Trees.ContainsKey(t)).SelectMany(t => t.DiagnosticsOf(file.Trees[t]))
        .GroupBy(d => (d.Id, d.Location.SourceSpan, d.GetMessage(), d.Severity)).Select(g => g.FirstOrDefault(d => !d.IsSuppressed) ?? g.First());
  }

  /// <summary>A project as it builds for one target framework: its options, trees and references.</summary>
  internal sealed class ProjectTarget
  {
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, MetadataReference[]> ourSharedFrameworks =
      new System.Collections.Concurrent.ConcurrentDictionary<string, MetadataReference[]>();
    private readonly System.Lazy<Compilation> myCompilation;
    private readonly System.Lazy<ILookup<SyntaxTree, Diagnostic>> myDiagnostics;

    public ProjectTarget(string assemblyName, TargetFrameworkId targetFramework)
    {
      TargetFramework = targetFramework;
      myCompilation = new System.Lazy<Compilation>(() =>
      {
        var referenced = new HashSet<ProjectTarget>();
        CollectReferences(referenced);
        var assemblies = SharedFramework("Microsoft.NETCore.App").Concat(PackageReferences)
          .Concat(referenced.Prepend(this).SelectMany(t => t.AssemblyReferences)).GroupBy(r => r.Display).Select(g => g.First());
        var references = assemblies.Concat(referenced.Select(ReferenceTo));
        return ParseOptions is VB.VisualBasicParseOptions
          ? VB.VisualBasicCompilation.Create(assemblyName, Trees.Concat(ExtraTrees), references,
            (VB.VisualBasicCompilationOptions)CompilationOptions)
          : CSharpCompilation.Create(assemblyName, Trees.Concat(ExtraTrees), references, (CSharpCompilationOptions)CompilationOptions);
      });
      myDiagnostics = new System.Lazy<ILookup<SyntaxTree, Diagnostic>>(() =>
        Compilation.GetDiagnostics().Where(d => d.Location.IsInSource).ToLookup(d => d.Location.SourceTree));
    }

    public TargetFrameworkId TargetFramework { get; }
    public ParseOptions ParseOptions { get; set; }
    public CompilationOptions CompilationOptions { get; set; }
    public List<SyntaxTree> Trees { get; } = new List<SyntaxTree>();
    public List<SyntaxTree> ExtraTrees { get; } = new List<SyntaxTree>();
    public List<MetadataReference> PackageReferences { get; } = new List<MetadataReference>();
    /// <summary>Output assemblies and shared frameworks. Unlike packages, which the restore already gathers,
    /// they pass on to the targets that reference this one.</summary>
    public List<MetadataReference> AssemblyReferences { get; } = new List<MetadataReference>();
    public List<ProjectTarget> References { get; } = new List<ProjectTarget>();
    public Compilation Compilation => myCompilation.Value;
    public IEnumerable<Diagnostic> DiagnosticsOf(SyntaxTree tree) => myDiagnostics.Value[tree];

    /// <summary>The assemblies of a shared framework of the running .NET: the folder of that name beside its
    /// Microsoft.NETCore.App, same version.</summary>
    public static MetadataReference[] SharedFramework(string name) => ourSharedFrameworks.GetOrAdd(name, _ =>
    {
      var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
      var directory = Path.Combine(runtime, "..", "..", name, Path.GetFileName(runtime));
      if (!Directory.Exists(directory)) return Array.Empty<MetadataReference>();
      return Directory.GetFiles(directory, "*.dll").OrderBy(p => p).Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToArray();
    });

    /// <summary>The targets this one references, and theirs, all the way down.</summary>
    private void CollectReferences(HashSet<ProjectTarget> all)
    {
      foreach (var reference in References)
        if (all.Add(reference))
          reference.CollectReferences(all);
    }

    /// <summary>A project of the same language is referenced as a compilation; one of the other language through its metadata.</summary>
    private MetadataReference ReferenceTo(ProjectTarget target)
    {
      if (target.Compilation.Language == ParseOptions.Language) return target.Compilation.ToMetadataReference();
      using var image = new MemoryStream();
      target.Compilation.Emit(image, options: new Microsoft.CodeAnalysis.Emit.EmitOptions(metadataOnly: true));
      return MetadataReference.CreateFromImage(image.ToArray());
    }

    public void Add(ProjectFile file)
    {
      var text = Microsoft.CodeAnalysis.Text.SourceText.From(File.ReadAllText(file.Location.FullPath));
      var tree = ParseOptions is VB.VisualBasicParseOptions options ? VB.VisualBasicSyntaxTree.ParseText(text, options, file.Location.FullPath)
        : CSharpSyntaxTree.ParseText(text, (CSharpParseOptions)ParseOptions, file.Location.FullPath);
      file.Trees[this] = tree;
      Trees.Add(tree);
    }
  }

  /// <summary>A source file of a project; also its PSI source file.</summary>
  internal sealed class ProjectFile : IProjectFile, IPsiSourceFile, IDocument
  {
    /// <summary>
    /// One object serves here as the project file, the PSI source file and the document. In the
    /// platform these are separate objects, linked through the solution's services.
    /// </summary>
    public ProjectFile(Project project, FileSystemPath location)
    {
      Project = project;
      Location = location;
    }

    public Project Project { get; }
    public FileSystemPath Location { get; }
    public Dictionary<ProjectTarget, SyntaxTree> Trees { get; } = new Dictionary<ProjectTarget, SyntaxTree>();
    public SyntaxTree SyntaxTree => Trees.Values.First();
    public string Name => Location.Name;
    public string DisplayName => Project.Name + "/" + Location.MakeRelativeTo(Project.ProjectFileLocation.Directory);
    public IProject GetProject() => Project;
    /// <summary>
    /// Validity here only means that the file exists on disk. The platform's project file is valid
    /// while it is still part of the live project model, whether or not the disk has it.
    /// </summary>
    public bool IsValid() => Location.ExistsFile;
    public void Accept(ProjectVisitor visitor) => visitor.VisitProjectFile(this);
    public IProjectFile ToProjectFile() => this;
    public string GetPersistentID() => Location.FullPath;
    public object ResolveContext => Project;
    public IEnumerable<PsiLanguageType> GetLanguages()
      => new[] { Project.IsVisualBasic ? ReSharper.Psi.VB.VBLanguage.Instance : (PsiLanguageType)ReSharper.Psi.CSharp.CSharpLanguage.Instance };
    public int GetTextLength() => SyntaxTree.Length;
  }

  /// <summary>Reads solutions, and has MSBuild evaluate their projects for each target framework.</summary>
  internal sealed class SolutionLoader
  {
    private readonly ComponentContainer myContainer;
    private readonly Solution mySolution;
    private readonly ILogger myLogger;
    private readonly Dictionary<string, Project> myLoaded = new Dictionary<string, Project>(StringComparer.OrdinalIgnoreCase);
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
      var configuration = myContainer.GetComponent<DefaultActiveConfigurationManager>().ActiveConfigurationAndPlatform.Value;
      var global = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (!string.IsNullOrEmpty(configuration?.Configuration)) global["Configuration"] = configuration.Configuration;
      if (!string.IsNullOrEmpty(configuration?.Platform)) global["Platform"] = configuration.Platform;
      var profile = myContainer.GetComponent<MsBuildUserProfileBase>();
      foreach (var pair in profile.GlobalProperties) global[pair.Key] = pair.Value;
      if (myContainer.GetComponent<IProductCommandLineArguments<SettingsData>>().SettingsRaw.Build == true) Build(path, global);

      // A project of a solution takes the configuration and platform that the solution maps the active solution configuration to.
      var projects = new List<(string name, FileSystemPath file, IDictionary<string, string> global)> { (path.NameWithoutExtension, path, global) };
      if (path.ExtensionNoDot.Equals("sln", StringComparison.OrdinalIgnoreCase))
      {
        var solutionFile = SolutionFile.Parse(path.FullPath);
        var active = (string.IsNullOrEmpty(configuration?.Configuration) ? solutionFile.GetDefaultConfigurationName() : configuration.Configuration)
          + "|" + (string.IsNullOrEmpty(configuration?.Platform) ? solutionFile.GetDefaultPlatformName() : configuration.Platform);
        IDictionary<string, string> Mapped(ProjectInSolution project) => !project.ProjectConfigurations.TryGetValue(active, out var mapped) ? global
          : new Dictionary<string, string>(global, StringComparer.OrdinalIgnoreCase)
          {
            ["Configuration"] = mapped.ConfigurationName,
            ["Platform"] = mapped.PlatformName,
          };
        projects = solutionFile.ProjectsInOrder.Where(p => p.ProjectType != SolutionProjectType.SolutionFolder)
          .Select(p => (p.ProjectName, FileSystemPath.Parse(p.AbsolutePath), Mapped(p))).ToList();
      }

      var errors = myContainer.GetAll(typeof(LoadErrorConsumerBase)).Cast<LoadErrorConsumerBase>().ToList();
      var failed = new Dictionary<string, ProjectMark>(StringComparer.OrdinalIgnoreCase);
      var evaluated = new List<(Project project, ProjectMark mark, List<(Microsoft.Build.Evaluation.Project, ProjectInstance, bool)> targets)>();
      using var collection = new ProjectCollection(global);
      foreach (var (name, file, properties) in projects)
      {
        var mark = new ProjectMark(name);
        try
        {
          evaluated.Add((myLoaded[file.FullPath] = new Project(name, file), mark, Evaluate(collection, file, properties, profile)));
        }
        catch (Exception e) when (e is InvalidProjectFileException || e is IOException || e is UnauthorizedAccessException)
        {
          failed[file.FullPath] = mark;
          errors.ForEach(c => c.Consume(mark, new IProjectLoadError[] { new LoadError($"Project '{name}' can't be loaded: {e.Message}") }));
        }
      }

      var added = evaluated.Select(e => e.targets.Select(t => (AddTarget(e.project, t.Item1, t.Item2, t.Item3), t.Item2)).ToList()).ToList();
      foreach (var targets in added)
        ResolveReferences(collection, targets, failed);
      foreach (var (project, _, _) in evaluated)
        mySolution.Add(project);
      if (projects.Count == 0)
        errors.ForEach(c => c.Consume(new SolutionMark(), new LoadError($"No projects were found in {path}")));
    }

    /// <summary>Builds the solution, which restores it; a failed build only gives a warning.</summary>
    private void Build(FileSystemPath path, IReadOnlyDictionary<string, string> global)
    {
      myLogger.Info("Building {0}", path);
      var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(Impl.Sdk.SdkManager.DotnetRoot, "dotnet")) { RedirectStandardOutput = true, RedirectStandardError = true };
      foreach (var argument in new[] { "build", path.FullPath, "-nologo", "-v:q", "-nodeReuse:false" }.Concat(global.Select(p => $"-p:{p.Key}={p.Value.Replace(";", "%3B")}")))
        start.ArgumentList.Add(argument);
      using var process = System.Diagnostics.Process.Start(start);
      var output = process.StandardOutput.ReadToEndAsync();
      var error = process.StandardError.ReadToEnd();
      process.WaitForExit();
      if (process.ExitCode != 0)
        myLogger.Warn("Build of {0} failed; the inspection goes on{1}{2}{3}", path, System.Environment.NewLine, output.Result, error);
    }

    /// <summary>One project instance for each target framework, and whether the project context lets it through to be inspected.</summary>
    private List<(Microsoft.Build.Evaluation.Project, ProjectInstance, bool)> Evaluate(ProjectCollection collection, FileSystemPath file,
      IDictionary<string, string> global, MsBuildUserProfileBase profile)
    {
      var outer = collection.LoadProject(file.FullPath, global, null);
      var frameworks = outer.GetPropertyValue("TargetFrameworks").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
      var chosen = frameworks.Length == 0 ? new[] { (string)null }
        : myContainer.GetComponent<ProjectContext>().ChooseTargetFrameworks(myLoaded[file.FullPath], frameworks.Select(tf => TargetFrameworkId.Create(tf, null)).ToList())
          .Select(id => frameworks.First(tf => TargetFrameworkId.Create(tf, null).Framework.Equals(id.Framework))).ToArray();
      return (frameworks.Length == 0 ? chosen : frameworks).Select(tf =>
      {
        var project = tf == null ? outer : collection.LoadProject(file.FullPath, new Dictionary<string, string>(global) { ["TargetFramework"] = tf }, null);
        var instance = project.CreateProjectInstance();
        foreach (var targets in new[] { new[] { "AddImplicitDefineConstants" }, profile.TargetsForItems, profile.TargetsForReferences })
          if (targets.Any(instance.Targets.ContainsKey) && !instance.Build(targets.Where(instance.Targets.ContainsKey).ToArray(), null))
            throw new InvalidProjectFileException($"Targets {string.Join(";", targets)} failed");
        return (project, instance, chosen.Contains(tf));
      }).ToList();
    }

    /// <summary>The target of one framework; only an inspected one adds its files to the project.</summary>
    private ProjectTarget AddTarget(Project project, Microsoft.Build.Evaluation.Project msBuildProject, ProjectInstance instance, bool inspected)
    {
      string Property(string name) => instance.GetPropertyValue(name);

      var target = new ProjectTarget(Property("AssemblyName") is { Length: > 0 } assemblyName ? assemblyName : project.Name,
        Property("TargetFrameworkMoniker") is { Length: > 0 } moniker ? TargetFrameworkId.Create(moniker, null) : null);
      if (inspected) project.Targets.Add(target);
      project.AllTargets.Add(target);
      var outputType = Property("OutputType");
      var outputKind = outputType.Equals("Exe", StringComparison.OrdinalIgnoreCase) || outputType.Equals("WinExe", StringComparison.OrdinalIgnoreCase)
        ? OutputKind.ConsoleApplication : OutputKind.DynamicallyLinkedLibrary;
      // The compiler's own command-line parser reads the warning options: ids, numbers and words such as "nullable" mean what they mean to it.
      var arguments = new List<string> { "/warnaserror+:" + Property("WarningsAsErrors"), "/nowarn:" + Property("NoWarn") };
      if (IsTrue(Property("TreatWarningsAsErrors"))) arguments.Add("/warnaserror+");
      var parsed = (project.IsVisualBasic ? (CommandLineParser)VB.VisualBasicCommandLineParser.Default : CSharpCommandLineParser.Default)
        .Parse(arguments, project.ProjectFileLocation.Directory.FullPath, null, null).CompilationOptions;
      var specific = parsed.SpecificDiagnosticOptions.ToDictionary(p => p.Key, p => p.Value);
      if (project.IsVisualBasic) SetVisualBasicOptions(project, target, instance, outputKind, parsed.GeneralDiagnosticOption, specific);
      else SetCSharpOptions(project, target, msBuildProject, instance, outputKind, parsed.GeneralDiagnosticOption, specific);

      foreach (var item in instance.GetItems("Compile").Select(i => i.GetMetadataValue("FullPath")).Where(f => f.EndsWith(project.IsVisualBasic ? ".vb" : ".cs", StringComparison.OrdinalIgnoreCase))
                 .Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.Ordinal))
        target.Add(inspected ? project.GetOrAddFile(FileSystemPath.Parse(item)) : new ProjectFile(project, FileSystemPath.Parse(item)));
      target.PackageReferences.AddRange(myContainer.GetComponent<Packages.NuGetSolutionManager>().GetCompileAssemblies(project.Name, Property("ProjectAssetsFile"),
        target.TargetFramework?.Framework, instance.GetItems("PackageReference").Any(p => !IsTrue(p.GetMetadataValue("IsImplicitlyDefined")))).Select(a => MetadataReference.CreateFromFile(a)));
      foreach (var framework in instance.GetItems("FrameworkReference"))
        target.AssemblyReferences.AddRange(ProjectTarget.SharedFramework(framework.EvaluatedInclude));
      // The attribute that the SDK generates for each InternalsVisibleTo item.
      string PublicKey(ProjectItemInstance item) => item.GetMetadataValue("Key") is { Length: > 0 } key ? key : Property("PublicKey");
      var friends = instance.GetItems("InternalsVisibleTo")
        .Select(i => PublicKey(i) is { Length: > 0 } publicKey ? $"{i.EvaluatedInclude}, PublicKey={publicKey}" : i.EvaluatedInclude)
        .Select(friend => $"System.Runtime.CompilerServices.InternalsVisibleTo(\"{friend}\")").ToList();
      if (friends.Count > 0 && !Property("GenerateAssemblyInfo").Equals("false", StringComparison.OrdinalIgnoreCase))
        target.ExtraTrees.Add(project.IsVisualBasic
          ? VB.VisualBasicSyntaxTree.ParseText(string.Concat(friends.Select(f => $"<Assembly: Global.{f}>\n")),
            (VB.VisualBasicParseOptions)target.ParseOptions, "AssemblyInfo.g.vb")
          : CSharpSyntaxTree.ParseText(string.Concat(friends.Select(f => $"[assembly: global::{f}]\n")), (CSharpParseOptions)target.ParseOptions,
            "AssemblyInfo.g.cs"));

      if (myDiagnostic)
        myLogger.Verbose("Evaluated project {0}: target framework {1}, configuration {2}, constants {3}, {4} files", project.Name,
          target.TargetFramework?.GetUIPresentation(), Property("Configuration"), string.Join(";", target.ParseOptions.PreprocessorSymbolNames), target.Trees.Count);
      return target;
    }

    private void SetCSharpOptions(Project project, ProjectTarget target, Microsoft.Build.Evaluation.Project msBuildProject, ProjectInstance instance,
      OutputKind outputKind, ReportDiagnostic general, Dictionary<string, ReportDiagnostic> specific)
    {
      string Property(string name) => instance.GetPropertyValue(name);
      var languageLevel = myContainer.GetComponent<CSharpLanguageLevelProjectProperty>().GetLanguageLevel(project, Property("LangVersion"),
        msBuildProject.GetProperty("LangVersion")?.Xml?.ContainingProject.FullPath.StartsWith(Property("MSBuildBinPath")) == true);
      target.ParseOptions = new CSharpParseOptions(languageLevel, DocumentationMode.Parse, SourceCodeKind.Regular,
        Property("DefineConstants").Split(';', ',').Select(c => c.Trim()).Where(c => c != "").Distinct());
      target.CompilationOptions = new CSharpCompilationOptions(outputKind,
          reportSuppressedDiagnostics: true,
          nullableContextOptions: Enum.TryParse<NullableContextOptions>(Property("Nullable"), true, out var nullable) ? nullable : NullableContextOptions.Disable,
          allowUnsafe: IsTrue(Property("AllowUnsafeBlocks")),
          warningLevel: int.TryParse(Property("WarningLevel"), out var level) ? level : 4,
          generalDiagnosticOption: general,
          specificDiagnosticOptions: specific);
      var usings = instance.GetItems("Using").Select(u => u.GetMetadataValue("Alias") is { Length: > 0 } alias ? $"global using {alias} = global::{u.EvaluatedInclude};"
        : $"global using {(IsTrue(u.GetMetadataValue("Static")) ? "static " : "")}global::{u.EvaluatedInclude};").ToList();
      if (usings.Count > 0) target.ExtraTrees.Add(CSharpSyntaxTree.ParseText(string.Join("\n", usings), (CSharpParseOptions)target.ParseOptions, "ImplicitUsings.g.cs"));
    }

    /// <summary>Defines in the VB form (DEBUG=-1,CONFIG="Debug"), the language level, the project's imports and options.</summary>
    private void SetVisualBasicOptions(Project project, ProjectTarget target, ProjectInstance instance, OutputKind outputKind, ReportDiagnostic general,
      Dictionary<string, ReportDiagnostic> specific)
    {
      string Property(string name) => instance.GetPropertyValue(name);
      bool IsOn(string name) => !Property(name).Equals("Off", StringComparison.OrdinalIgnoreCase);
      object Constant(string value) => int.TryParse(value, out var number) ? number : bool.TryParse(value, out var flag) ? flag : value.Trim('"');
      var defines = (Property("FinalDefineConstants") is { Length: > 0 } final ? final : Property("DefineConstants")).Split(',', ';').Select(d => d.Split('=', 2))
        .Where(d => d[0].Trim() != "").GroupBy(d => d[0].Trim(), d => d.Length == 1 ? true : Constant(d[1].Trim()))
        .Select(g => new KeyValuePair<string, object>(g.Key, g.Last()));
      var languageLevel = myContainer.GetComponent<Properties.VB.VBLanguageLevelProjectProperty>().GetLanguageLevel(project, Property("LangVersion"));
      target.ParseOptions = new VB.VisualBasicParseOptions(languageLevel, DocumentationMode.Parse, SourceCodeKind.Regular, defines);
      target.CompilationOptions = new VB.VisualBasicCompilationOptions(outputKind, rootNamespace: Property("RootNamespace"),
        globalImports: VB.GlobalImport.Parse(instance.GetItems("Import").Select(i => i.EvaluatedInclude)),
        optionStrict: Enum.TryParse<VB.OptionStrict>(Property("OptionStrict"), true, out var strict) ? strict : VB.OptionStrict.Off,
        optionInfer: IsOn("OptionInfer"), optionExplicit: IsOn("OptionExplicit"), optionCompareText: Property("OptionCompare").Equals("Text", StringComparison.OrdinalIgnoreCase),
        generalDiagnosticOption: general, specificDiagnosticOptions: specific, reportSuppressedDiagnostics: true, metadataImportOptions: MetadataImportOptions.Public);
    }

    private static bool IsTrue(string value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Each target references the nearest target of each referenced project, else that project's output assembly;
    /// a reference that isn't loaded is told to the notifications.</summary>
    private void ResolveReferences(ProjectCollection collection, List<(ProjectTarget target, ProjectInstance instance)> targets,
      IReadOnlyDictionary<string, ProjectMark> failed)
    {
      var notifications = myContainer.GetAll(typeof(ProjectToOutputAssemblyNotification)).Cast<ProjectToOutputAssemblyNotification>().ToList();
      foreach (var (target, instance) in targets)
        foreach (var referenced in instance.GetItems("ProjectReference").Select(r => FileSystemPath.Parse(r.GetMetadataValue("FullPath")))
                   .Distinct())
        {
          if (myLoaded.TryGetValue(referenced.FullPath, out var project) && project.AllTargets.Count > 0)
          {
            target.References.Add(Nearest(project.AllTargets, t => t.TargetFramework?.Framework, target.TargetFramework?.Framework));
            continue;
          }
          var output = OutputAssembly(collection, referenced, instance.GlobalProperties, target.TargetFramework?.Framework);
          if (output != null) target.AssemblyReferences.Add(MetadataReference.CreateFromFile(output.FullPath));
          var mark = failed.TryGetValue(referenced.FullPath, out var failedMark) ? failedMark
            : ProjectMark.CreateExternal(referenced.NameWithoutExtension);
          if (target == targets[0].target)
            notifications.ForEach(n => n.Notify(mark, output));
        }
    }

    /// <summary>The output assembly of a project that isn't loaded, built for the target framework nearest the given one;
    /// null when there is none.</summary>
    private static FileSystemPath OutputAssembly(ProjectCollection collection, FileSystemPath file, IDictionary<string, string> properties,
      NuGetFramework framework)
    {
      var global = properties.Where(p => p.Key != "TargetFramework").ToDictionary(p => p.Key, p => p.Value);
      try
      {
        var project = collection.LoadProject(file.FullPath, global, null);
        var frameworks = project.GetPropertyValue("TargetFrameworks")
          .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (frameworks.Length > 0)
        {
          var inner = new Dictionary<string, string>(global) { ["TargetFramework"] = Nearest(frameworks, NuGetFramework.Parse, framework) };
          project = collection.LoadProject(file.FullPath, inner, null);
        }
        return File.Exists(project.GetPropertyValue("TargetPath")) ? FileSystemPath.Parse(project.GetPropertyValue("TargetPath")) : null;
      }
      catch (Exception e) when (e is InvalidProjectFileException || e is IOException || e is UnauthorizedAccessException)
      {
        return null;
      }
    }

    /// <summary>The candidate whose framework is nearest the given one, else the first.</summary>
    private static T Nearest<T>(IReadOnlyList<T> candidates, Func<T, NuGetFramework> frameworkOf, NuGetFramework framework) where T : class
    {
      var nearest = framework == null ? null : new FrameworkReducer().GetNearest(framework, candidates.Select(frameworkOf).Where(f => f != null));
      return candidates.FirstOrDefault(c => Equals(frameworkOf(c), nearest)) ?? candidates[0];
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
    public ProjectMark(string name) { Name = name; }
    public string Name { get; }
    internal static IProjectMark CreateExternal(string name) => new ExternalProjectMark(name);
    private sealed class ExternalProjectMark : IProjectMark { public ExternalProjectMark(string name) { Name = name; } public string Name { get; } }
  }

  public sealed class SolutionMark : ISolutionMark
  {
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
    /// <summary>
    /// The action runs at once in this process. The platform's connection passes work over its
    /// protocol to a separate MSBuild host process.
    /// </summary>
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

    public SolutionHostManager(IComponentContainer shell, PartCatalog catalog, IShellLocks locks, ILogger logger,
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
      catch (Exception e) when (e is System.Xml.XmlException || e is InvalidProjectFileException)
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
    /// <summary>
    /// Only the MSBuild of the .NET SDKs beside the running runtime is found. The platform's
    /// container also finds the MSBuild toolsets installed with Visual Studio.
    /// </summary>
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

  public interface ISolutionToolset { }

  /// <summary>The toolset of a solution when nothing better is loaded.</summary>
  [SolutionInstanceComponent]
  public sealed class DefaultSolutionToolsetStub : ISolutionToolset { }
}

namespace JetBrains.ProjectModel.Search
{
  public interface IProjectSearchDescriptor { }
}

namespace JetBrains.ProjectModel.Interfaces
{
  public interface IProjectContextProvider
  {
    TargetFrameworkId TryGetCurrentTargetFrameworkId(IProjectSearchDescriptor projectSearchDescriptor, out bool isAutomatic);
  }
}

namespace JetBrains.Util.Dotnet.TargetFrameworkIds
{
  /// <summary>A target framework, as NuGet names it.</summary>
  public sealed class TargetFrameworkId
  {
    private TargetFrameworkId(NuGetFramework framework) { Framework = framework; }
    public NuGetFramework Framework { get; }
    /// <summary>
    /// The platform argument is ignored, and the framework comes only from parsing the name. The
    /// platform's id keeps the platform as part of the target framework.
    /// </summary>
    public static TargetFrameworkId Create(string name, string platform) => new TargetFrameworkId(NuGetFramework.Parse(name));
    public string GetUIPresentation() => Framework.GetShortFolderName();

  }

  public static class TargetFrameworkIdEx
  {
    public static bool IsNullOrDefault(this TargetFrameworkId id) => id == null || id.Framework.IsUnsupported;
  }
}

namespace JetBrains.ProjectModel.Properties.CSharp
{
  /// <summary>The C# language level of a project: its own LangVersion, else the default level, else the one the SDK sets for its target.</summary>
  public abstract class CSharpLanguageLevelProjectProperty
  {
    protected CSharpLanguageLevelProjectProperty(Lifetime lifetime, Application.Settings.ISettingsStore settingsStore, IShellLocks locks,
      Settings.Storages.ProjectSettingsStorageComponent projectSettings, Properties.ProjectPropertiesListener projectPropertiesListener,
      Persistence.PersistentProjectItemProperties persistentProjectItemProperties) { }

    protected abstract ReSharper.Psi.CSharp.CSharpLanguageLevel GetDefaultLanguageLevel(IProject project);

    public LanguageVersion GetLanguageLevel(IProject project, string langVersion, bool setBySdk)
    {
      var parsed = LanguageVersionFacts.TryParse(langVersion, out var version);
      if (parsed && !setBySdk) return version;
      return GetDefaultLanguageLevel(project) switch
      {
        ReSharper.Psi.CSharp.CSharpLanguageLevel.CSharp50 => LanguageVersion.CSharp5,
        ReSharper.Psi.CSharp.CSharpLanguageLevel.CSharp60 => LanguageVersion.CSharp6,
        _ => parsed ? version : LanguageVersion.Default,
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

    /// <summary>The VB language level of a project: its LangVersion, else the default level.</summary>
    public Microsoft.CodeAnalysis.VisualBasic.LanguageVersion GetLanguageLevel(IProject project, string langVersion)
    {
      var version = Microsoft.CodeAnalysis.VisualBasic.LanguageVersion.Default;
      if (Microsoft.CodeAnalysis.VisualBasic.LanguageVersionFacts.TryParse(langVersion, ref version)) return version;
      return GetDefaultLanguageLevel(project) switch
      {
        ReSharper.Psi.VB.VBLanguageLevel.VB11 => Microsoft.CodeAnalysis.VisualBasic.LanguageVersion.VisualBasic11,
        ReSharper.Psi.VB.VBLanguageLevel.VB12 => Microsoft.CodeAnalysis.VisualBasic.LanguageVersion.VisualBasic12,
        ReSharper.Psi.VB.VBLanguageLevel.VB14 => Microsoft.CodeAnalysis.VisualBasic.LanguageVersion.VisualBasic14,
        ReSharper.Psi.VB.VBLanguageLevel.VB15 => Microsoft.CodeAnalysis.VisualBasic.LanguageVersion.VisualBasic15,
        _ => Microsoft.CodeAnalysis.VisualBasic.LanguageVersion.Default,
      };
    }
  }
}
