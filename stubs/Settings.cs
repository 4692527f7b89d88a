// Stand-in for the platform's settings store: layers (mount points) with priorities, the defaults,
// the command-line layer, .DotSettings profile files and the solution's shared settings. Not the platform's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application
{
  public interface IProvider<T>
  {
    ICollectionEvents<T> Items { get; }
  }
}

namespace JetBrains.Application.DataContext
{
  public interface IDataContext { }
}

namespace JetBrains.Application.Settings
{
  /// <summary>The path under which a settings key class keeps its entries.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SettingsKeyAttribute : Attribute
  {
    public SettingsKeyAttribute(string path) { Path = path; }
    public string Path { get; }
  }

  public interface IIsAvailable { bool IsAvailable(IDataContext context); }

  public static class IsAvailable
  {
    public static readonly IIsAvailable Always = new AlwaysAvailable();
    private sealed class AlwaysAvailable : IIsAvailable { public bool IsAvailable(IDataContext context) => true; }
  }

  public interface ISettingsSchema { }
  [ShellComponent] public sealed class SettingsSchema : ISettingsSchema { }
  [ShellComponent] public sealed class InternKeyPathComponent { }

  public enum BindToContextFlags { Normal, IgnoreProviders }

  public sealed class ContextRange
  {
    public static ContextRange Smart(IDataContext context) => new ContextRange();
  }

  public interface ISettingsStorageMountPoint
  {
    SettingsStorageFlat Storage { get; }
    double Priority { get; }
    IIsAvailable IsAvailable { get; }
    SettingsMetadata Metadata { get; }
  }

  public sealed class SettingsMetadata
  {
    private readonly IDictionary<PropertyId, object> myValues;
    public SettingsMetadata(IDictionary<PropertyId, object> values) { myValues = values ?? new Dictionary<PropertyId, object>(); }

    public bool TryGet<T>(PropertyId id, out T value)
    {
      var found = myValues.TryGetValue(id, out var raw) && raw is T;
      value = found ? (T)raw : default;
      return found;
    }
  }

  public interface IContextBoundSettingsStore
  {
    TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry);
    void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value);
    /// <summary>The raw value of a settings path, from the highest available layer that has it.</summary>
    string GetValue(string path);
  }

  public interface ISettingsStore
  {
    IContextBoundSettingsStore BindToContextTransient(ContextRange context);
    IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints, ISettingsStorageMountPoint writeTo,
      BindToContextFlags flags = BindToContextFlags.Normal);
  }

  public static class SettingsPaths
  {
    public static string Of<TKey, TValue>(Expression<Func<TKey, TValue>> entry)
      => (typeof(TKey).GetCustomAttribute<SettingsKeyAttribute>()?.Path ?? typeof(TKey).Name) + "/" + ((MemberExpression)entry.Body).Member.Name;

    public static TValue Convert<TValue>(string raw)
    {
      if (raw == null) return default;
      var type = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
      return (TValue)(type.IsEnum ? Enum.Parse(type, raw, true) : System.Convert.ChangeType(raw, type));
    }
  }

  /// <summary>Reads through the mount points by priority; writes go to one of them.</summary>
  [ShellComponent]
  public sealed class SettingsStore : ISettingsStore
  {
    private readonly SettingsStorageMountPoints myMountPoints;
    public SettingsStore(SettingsStorageMountPoints mountPoints) { myMountPoints = mountPoints; }

    /// <summary>
    /// The context is ignored, so every mount point is read and no layer is bound for writing. A
    /// SetValue on the result therefore throws. The platform's store picks its layers from the data
    /// context.
    /// </summary>
    public IContextBoundSettingsStore BindToContextTransient(ContextRange context) => new Bound(myMountPoints.MountPoints, null);

    public IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints, ISettingsStorageMountPoint writeTo,
      BindToContextFlags flags = BindToContextFlags.Normal) => new Bound(mountPoints, writeTo);

    private sealed class Bound : IContextBoundSettingsStore
    {
      private readonly IEnumerable<ISettingsStorageMountPoint> myMountPoints;
      private readonly ISettingsStorageMountPoint myWriteTo;
      public Bound(IEnumerable<ISettingsStorageMountPoint> mountPoints, ISettingsStorageMountPoint writeTo) { myMountPoints = mountPoints; myWriteTo = writeTo; }

      /// <summary>
      /// Availability is checked with a null data context. A layer whose check needs a context
      /// cannot get one here.
      /// </summary>
      public string GetValue(string path)
        => myMountPoints.Where(m => m.IsAvailable.IsAvailable(null)).OrderByDescending(m => m.Priority)
          .Select(m => m.Storage.TryGet(path)).FirstOrDefault(v => v != null);

      public TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry) => SettingsPaths.Convert<TValue>(GetValue(SettingsPaths.Of(entry)));

      public void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value)
        => (myWriteTo ?? throw new InvalidOperationException("Not bound to a layer to write to")).Storage.Set(SettingsPaths.Of(entry), value?.ToString());
    }
  }
}

namespace JetBrains.Application.Settings.UserInterface
{
  public sealed class PropertyId
  {
  }

  public static class UserFriendlySettingsLayers
  {
    public static readonly PropertyId LayerId = new PropertyId();
    public static readonly PropertyId DisplayName = new PropertyId();
  }
}

namespace JetBrains.Application.Settings.Storage
{
  /// <summary>Settings entries by path, in memory.</summary>
  public sealed class SettingsStorageFlat
  {
    private readonly Dictionary<string, string> myEntries = new Dictionary<string, string>(StringComparer.Ordinal);
    public SettingsStorageFlat(string name, ILogger logger) { }
    public string TryGet(string path) { lock (myEntries) return myEntries.TryGetValue(path, out var value) ? value : null; }
    public void Set(string path, string value) { lock (myEntries) myEntries[path] = value; }
  }

  [Flags] public enum MountPointFlags { None = 0, OutOfTransactions = 1 }

  public static class SettingsStorageMountPointPriorityClasses
  {
    public const double Defaults = 0;
    public const double SolutionShared = 500;
    public const double TemporaryOverrideWriteOperations = 1000;
    public const double CommandLine = 1100;
  }

  public sealed class SettingsStorageMountPoint : ISettingsStorageMountPoint
  {
    public enum MountPath { Default }

    public SettingsStorageMountPoint(SettingsStorageFlat storage, MountPath path, MountPointFlags flags, double priority, IIsAvailable isAvailable,
      IDictionary<PropertyId, object> metadata)
    {
      Storage = storage;
      Priority = priority;
      IsAvailable = isAvailable;
      Metadata = new SettingsMetadata(metadata);
    }

    public SettingsStorageFlat Storage { get; }
    public double Priority { get; }
    public IIsAvailable IsAvailable { get; }
    public SettingsMetadata Metadata { get; }
  }
}

namespace JetBrains.Application.Settings.Store.Implementation
{
  /// <summary>Every settings layer: the mount points of all the providers.</summary>
  [ShellComponent]
  public sealed class SettingsStorageMountPoints
  {
    public SettingsStorageMountPoints(Lifetime lifetime, IEnumerable<IProvider<ISettingsStorageMountPoint>> providers)
    {
      MountPoints = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, "MountPoints", providers.SelectMany(p => p.Items).Distinct());
    }

    public ICollectionEvents<ISettingsStorageMountPoint> MountPoints { get; }
  }
}

namespace JetBrains.Application.Settings.Implementation
{
  /// <summary>A component that fills the defaults layer.</summary>
  public abstract class HaveDefaultSettings
  {
    protected HaveDefaultSettings(ILogger logger, ISettingsSchema settingsSchema) { }
    public abstract string Name { get; }
    public abstract void InitDefaultSettings(ISettingsStorageMountPoint mountPoint);

    protected void SetValue<TKey, TValue>(ISettingsStorageMountPoint mountPoint, Expression<Func<TKey, TValue>> entry, TValue value)
      => mountPoint.Storage.Set(SettingsPaths.Of(entry), value?.ToString());
  }

  /// <summary>The defaults layer, filled by every HaveDefaultSettings component.</summary>
  [ShellComponent]
  public sealed class DefaultSettingsLayer : IProvider<ISettingsStorageMountPoint>
  {
    public DefaultSettingsLayer(Lifetime lifetime, IEnumerable<HaveDefaultSettings> defaults, ILogger logger)
    {
      var items = defaults.Select(d =>
      {
        var mountPoint = new SettingsStorageMountPoint(new SettingsStorageFlat(d.Name, logger), SettingsStorageMountPoint.MountPath.Default,
          MountPointFlags.None, SettingsStorageMountPointPriorityClasses.Defaults, Settings.IsAvailable.Always,
          new Dictionary<PropertyId, object> { { UserFriendlySettingsLayers.LayerId, "Default" }, { UserFriendlySettingsLayers.DisplayName, d.Name } });
        d.InitDefaultSettings(mountPoint);
        return (ISettingsStorageMountPoint)mountPoint;
      }).ToList();
      Items = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, "Defaults", items);
    }

    public ICollectionEvents<ISettingsStorageMountPoint> Items { get; }
  }
}

namespace JetBrains.Application.Settings.Storage.Persistence
{
  public interface IFileSettingsStorageBehavior { }
  [ShellComponent] public sealed class FileSettingsStorageBehavior : IFileSettingsStorageBehavior { }

  public static class SettingsStoreSerializationToXmlDiskFile
  {
    public enum SavingEmptyContent { Nothing, DeleteFile }
  }

  /// <summary>A layer read from a .DotSettings file: entries keyed by path, such as
  /// "/Default/CodeInspection/Highlighting/AnalysisEnabled/@EntryValue".</summary>
  public abstract class FileSettingsStorageProviderBase : IProvider<ISettingsStorageMountPoint>
  {
    /// <summary>
    /// The file is read once, when the provider is built. The thread, file tracker, read-only flag
    /// and empty-content mode are ignored, so later edits to the file are not seen. The platform's
    /// provider follows changes to the file.
    /// </summary>
    protected FileSettingsStorageProviderBase(Lifetime lifetime, string name, IProperty<FileSystemPath> path, bool isReadOnly, double priority,
      IIsAvailable isAvailable, SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent savingEmptyContent, IThreading threading,
      IFileSystemTracker fileTracker, IFileSettingsStorageBehavior behavior, InternKeyPathComponent interned, IDictionary<PropertyId, object> metadata)
    {
      var storage = new SettingsStorageFlat(name, null);
      if (path.Value is { ExistsFile: true } file) Load(file, storage);
      var item = new SettingsStorageMountPoint(storage, SettingsStorageMountPoint.MountPath.Default, MountPointFlags.None, priority, isAvailable,
        metadata);
      Items = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, name, new[] { item });
    }

    public ICollectionEvents<ISettingsStorageMountPoint> Items { get; }

    public static void Load(FileSystemPath file, SettingsStorageFlat storage)
    {
      XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
      foreach (var entry in XDocument.Load(file.FullPath).Root.Elements())
      {
        var key = (string)entry.Attribute(xaml + "Key");
        if (key == null) continue;
        // Key parts escape characters such as '.' as '_' and four hex digits: "UnusedType_002EGlobal".
        var path = Regex.Replace(key.Trim('/'), "_([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        path = path.StartsWith("Default/") ? path.Substring("Default/".Length) : path;
        var at = path.LastIndexOf("/@", StringComparison.Ordinal);
        storage.Set(at < 0 ? path : path.Substring(0, at), entry.Value);
      }
    }
  }
}

namespace JetBrains.ProjectModel.Settings.Storages
{
  /// <summary>Mounts the solution's shared settings, the .DotSettings file beside the solution file, while the solution is open:
  /// above the defaults, below the custom profiles and the command line.</summary>
  [SolutionComponent]
  public sealed class SolutionSettingsReadyForSolutionInstanceComponent
  {
    public const string LayerId = "SolutionShared";

    public SolutionSettingsReadyForSolutionInstanceComponent(Lifetime lifetime, ISolution solution, SettingsStorageMountPoints mountPoints, ILogger logger)
    {
      var file = FileSystemPath.Parse(solution.SolutionFilePath.FullPath + ".DotSettings");
      if (!file.ExistsFile) return;
      var storage = new SettingsStorageFlat(file.Name, logger);
      FileSettingsStorageProviderBase.Load(file, storage);
      var mountPoint = new SettingsStorageMountPoint(storage, SettingsStorageMountPoint.MountPath.Default, MountPointFlags.None,
        SettingsStorageMountPointPriorityClasses.SolutionShared, Application.Settings.IsAvailable.Always,
        new Dictionary<PropertyId, object> { { UserFriendlySettingsLayers.LayerId, LayerId }, { UserFriendlySettingsLayers.DisplayName, file.Name } });
      mountPoints.MountPoints.Add(mountPoint);
      lifetime.OnTermination(() => mountPoints.MountPoints.RemoveRange(new[] { mountPoint }));
      logger.Verbose("Solution shared settings layer is mounted. Used file {0}", file);
    }
  }
}
