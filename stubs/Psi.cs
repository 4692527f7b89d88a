// Stand-in for the platform's PSI and document model: source files, languages, documents and
// ranges over the Roslyn syntax trees of the project model. Not the platform's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.Util;

namespace JetBrains.DocumentModel
{
  public interface IDocument { int GetTextLength(); }

  public readonly struct TextRange
  {
    public TextRange(int startOffset, int endOffset) { StartOffset = startOffset; EndOffset = endOffset; }
    public int StartOffset { get; }
    public int EndOffset { get; }
    public bool Intersects(TextRange other) => StartOffset <= other.EndOffset && other.StartOffset <= EndOffset;
    public bool Equals(TextRange other) => StartOffset == other.StartOffset && EndOffset == other.EndOffset;
  }

  public readonly struct DocumentRange
  {
    public DocumentRange(IDocument document, TextRange textRange) { Document = document; TextRange = textRange; }
    public IDocument Document { get; }
    public TextRange TextRange { get; }
  }
}

namespace JetBrains.DocumentModel.Storage { public interface IDocumentStorageHelpers { } [ProjectModel.SolutionComponent] public sealed class DocumentStorageHelpers : IDocumentStorageHelpers { } }

namespace JetBrains.ReSharper.Psi
{
  public abstract class PsiLanguageType { }

  public interface IPsiLanguageZone : Application.BuildScript.Application.Zones.IZone { }

  public interface IPsiSourceFile
  {
    string Name { get; }
    string DisplayName { get; }
    string GetPersistentID();
    object ResolveContext { get; }
    IEnumerable<PsiLanguageType> GetLanguages();
    IProjectFile ToProjectFile();
  }

  public interface IPsiServices
  {
    IPsiFiles Files { get; }
    IPsiModules Modules { get; }
  }

  public interface IPsiConfiguration { }
  [SolutionComponent] public sealed class PsiConfiguration : IPsiConfiguration { }

  /// <summary>The PSI of the solution: its source files and their modules.</summary>
  [SolutionComponent]
  public sealed class PsiServices : IPsiServices, IPsiFiles, IPsiModules
  {
    private readonly ISolution mySolution;
    public PsiServices(ISolution solution) { mySolution = solution; }
    public IPsiFiles Files => this;
    public IPsiModules Modules => this;

    /// <summary>Parses every source file, so that later reads see committed syntax trees.</summary>
    public void CommitAllDocuments()
    {
      foreach (var compilation in mySolution.Projects.SelectMany(p => p.Compilations)) _ = compilation.SyntaxTrees.Count();
    }

    public void Dump(TextWriter writer, Func<IPsiSourceFile, string> dumpFile, bool dumpFiles, Predicate<IPsiModule> filter)
    {
      foreach (var project in mySolution.Projects)
        foreach (var compilation in project.Compilations)
        {
          writer.WriteLine("Module {0} ({1})", project.Name, compilation.AssemblyName);
          foreach (var reference in compilation.References.OfType<Microsoft.CodeAnalysis.CompilationReference>())
            writer.WriteLine("  Reference {0}", reference.Compilation.AssemblyName);
          if (dumpFiles)
            foreach (var file in compilation.SyntaxTrees) writer.WriteLine("  {0}", file.FilePath);
        }
    }
  }

  public static class PsiSourceFileEx
  {
    public static IPsiServices GetPsiServices(this ISolution solution) => solution.GetComponent<IPsiServices>();
    public static IPsiSourceFile ToSourceFile(this IProjectFile file) => file as IPsiSourceFile;
    public static IEnumerable<IPsiSourceFile> ToSourceFiles(this IProjectFile file) => file.ToSourceFile() is { } s ? new[] { s } : Array.Empty<IPsiSourceFile>();
  }

  public sealed class CompilationContextCookie : IDisposable
  {
    /// <summary>
    /// The resolve context is ignored, and disposing does nothing. The platform's cookie puts that
    /// context in force until it is disposed.
    /// </summary>
    public static IDisposable GetOrCreate(object resolveContext) => new CompilationContextCookie();
    public void Dispose() { }
  }

  /// <summary>Which files the analysis skips; here none.</summary>
  [SolutionComponent]
  public class DaemonExcludedFilesManager
  {
    public static DaemonExcludedFilesManager GetInstance(ISolution solution) => solution.GetComponent<DaemonExcludedFilesManager>();
    public virtual bool IsToSkip(IProjectFile file) => false;
  }
}

namespace JetBrains.ReSharper.Psi.GeneratedCode
{
  public static class GeneratedCodeEx
  {
    /// <summary>Files that a tool wrote: *.g.cs, *.Designer.cs, *.generated.cs and the like.</summary>
    public static bool IsGeneratedFile(this IProjectFile file)
      => Regex.IsMatch(file.Name, @"\.(g|g\.i|designer|generated|AssemblyInfo|AssemblyAttributes)\.cs$", RegexOptions.IgnoreCase);
  }
}

namespace JetBrains.ReSharper.Psi.Files
{
  public interface IPsiFiles { void CommitAllDocuments(); }
}

namespace JetBrains.ReSharper.Psi.Modules
{
  public interface IPsiModule { }

  public interface IPsiModules
  {
    void Dump(TextWriter writer, Func<IPsiSourceFile, string> dumpFile, bool dumpFiles, Predicate<IPsiModule> filter);
  }

  public static class PsiModulesUtil
  {
    public static string DumpPsiSourceFile(IPsiSourceFile file) => file.DisplayName;
  }

  public enum ChangeType { Added, Removed, Modified }

  public sealed class PsiModuleChange
  {
    /// <summary>
    /// This stub always gives no file changes. The platform's module change lists the files that
    /// were added, removed or modified.
    /// </summary>
    public IEnumerable<(IPsiSourceFile Item, ChangeType Type)> FileChanges { get; } = Array.Empty<(IPsiSourceFile, ChangeType)>();
  }
}

namespace JetBrains.ReSharper.Psi.CSharp
{
  public sealed class CSharpLanguage : PsiLanguageType
  {
    public static readonly CSharpLanguage Instance = new CSharpLanguage();
  }

  public enum CSharpLanguageLevel { Default, CSharp50, CSharp60 }
}

namespace JetBrains.ReSharper.Psi.VB
{
  public sealed class VBLanguage : PsiLanguageType
  {
    public static readonly VBLanguage Instance = new VBLanguage();
  }

  public enum VBLanguageLevel { Default, VB11, VB12, VB14, VB15 }
}
