// Stand-in for the product's build system, the host of [BuildStep] methods: the artifacts that the
// steps take and return. Paths resolve on this system; not the build system's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;
using JetBrains.Util.Storage;

namespace JetBrains.Build
{
  /// <summary>A method that the build system calls with the artifacts its parameters name.</summary>
  [AttributeUsage(AttributeTargets.Method)] public sealed class BuildStepAttribute : Attribute { }
}

namespace JetBrains.Application.BuildScript
{
  /// <summary>The folder that the product's sources and files lie in.</summary>
  public sealed class ProductHomeDirArtifact
  {
    public ProductHomeDirArtifact(FileSystemPath productHomeDir) { ProductHomeDir = productHomeDir; }
    public FileSystemPath ProductHomeDir { get; }
    public override string ToString() => ProductHomeDir.FullPath;
  }

  public enum PackageFileRole { PluginAuxiliary }
}

namespace JetBrains.Application.BuildScript.Solution
{
  /// <summary>A part of the product, by its folder relative to the product home.</summary>
  public sealed class SubplatformName
  {
    public SubplatformName(RelativePath relativePath) { RelativePath = relativePath; }
    public RelativePath RelativePath { get; }
    public override string ToString() => RelativePath.ToString();
    public override bool Equals(object obj) => obj is SubplatformName other && other.RelativePath.Equals(RelativePath);
    public override int GetHashCode() => RelativePath.GetHashCode();
  }

  /// <summary>The subplatforms whose assemblies are built from sources.</summary>
  public sealed class AllAssembliesOnSources
  {
    private readonly HashSet<SubplatformName> mySubplatforms;
    public AllAssembliesOnSources(IEnumerable<SubplatformName> subplatforms) { mySubplatforms = subplatforms.ToHashSet(); }
    public bool Has(SubplatformName subplatform) => mySubplatforms.Contains(subplatform);
  }

  /// <summary>Every assembly of the product.</summary>
  public sealed class AllAssembliesOnEverything
  {
    public AllAssembliesOnEverything(IEnumerable<Assembly> assemblies) { Assemblies = assemblies.ToList(); }
    public IReadOnlyList<Assembly> Assemblies { get; }
  }
}

namespace JetBrains.Util.Storage
{
  /// <summary>A file and its content, read when it is made.</summary>
  public sealed class SimpleFileItem
  {
    private SimpleFileItem(FileSystemPath location, byte[] content) { Location = location; Content = content; }
    public FileSystemPath Location { get; }
    public byte[] Content { get; }
    public static SimpleFileItem CreateFromDisk(FileSystemPath path) => new SimpleFileItem(path, File.ReadAllBytes(path.FullPath));
    public override string ToString() => $"{Location} ({Content.Length} bytes)";
  }
}

namespace JetBrains.ReSharperAutomationTools.Build.Common
{
  /// <summary>Asks the build to put the file into the output of the subplatform.</summary>
  public sealed class CopyFileToOutputRequest
  {
    public CopyFileToOutputRequest(SimpleFileItem file, SubplatformName subplatform) { File = file; Subplatform = subplatform; }
    public SimpleFileItem File { get; }
    public SubplatformName Subplatform { get; }
    public override string ToString() => $"Copy {File} to the output of {Subplatform}";
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript { internal static class NamespaceAnchor { } }
namespace JetBrains.Application.BuildScriptGen { internal static class NamespaceAnchor { } }

namespace JetBrains.Application.BuildScript.Compile
{
  /// <summary>A file that the build ships in the package of a subplatform.</summary>
  public sealed class CompiledSubplatformFile
  {
    public CompiledSubplatformFile(SubplatformName subplatform, SimpleFileItem file, PackageFileRole role) { Subplatform = subplatform; File = file; Role = role; }
    public SubplatformName Subplatform { get; }
    public SimpleFileItem File { get; }
    public PackageFileRole Role { get; }
    public override string ToString() => $"{Role} file {File} of {Subplatform}";
  }
}

namespace JetBrains.Application.Build.Validation
{
  public static class ZonesValidationResult
  {
    /// <summary>A package whose zoning the validation is told to take as invalid, with the zones its markers require.</summary>
    public sealed class PackageZoningInvalid
    {
      private PackageZoningInvalid(string assemblyName, IReadOnlyList<string> markers) { AssemblyName = assemblyName; Markers = markers; }
      public string AssemblyName { get; }
      public IReadOnlyList<string> Markers { get; }

      public static PackageZoningInvalid CreateForPackageOfAssembly(Assembly assembly, AllAssembliesOnEverything all)
      {
        if (!all.Assemblies.Contains(assembly)) throw new ArgumentException($"{assembly.GetName().Name} is not an assembly of the product");
        var markers = assembly.GetTypes().Where(t => t.IsDefined(typeof(ZoneMarkerAttribute), false))
          .SelectMany(t => t.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequire<>))
            .Select(i => $"{t.Namespace} requires {i.GetGenericArguments()[0].Name}"))
          .OrderBy(m => m, StringComparer.Ordinal).ToList();
        return new PackageZoningInvalid(assembly.GetName().Name, markers);
      }

      public override string ToString() => $"Package of {AssemblyName}: zoning invalid; markers: {string.Join("; ", Markers)}";
    }
  }
}
