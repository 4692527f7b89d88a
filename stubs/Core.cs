// Stand-in for the platform's core library (annotations, lifetimes, properties, logging, paths and
// collection helpers) that the tool's sources import; not the platform's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.DataFlow;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.All)] public sealed class NotNullAttribute : Attribute { }
  [AttributeUsage(AttributeTargets.All)] public sealed class CanBeNullAttribute : Attribute { }
}

namespace JetBrains.Lifetimes
{
  /// <summary>Owns a lifetime and ends it.</summary>
  public sealed class LifetimeDefinition : IDisposable
  {
    public Lifetime Lifetime { get; }
    public LifetimeDefinition(Lifetime parent = null)
    {
      Lifetime = new Lifetime();
      parent?.OnTermination(Terminate);
    }
    public void Terminate() => Lifetime.Terminate();
    public void Dispose() => Terminate();
  }
}

namespace JetBrains.DataFlow
{
  public enum LifetimeStatus { Alive, Terminating, Terminated }

  /// <summary>A span of time whose end runs the registered actions in reverse order.</summary>
  public class Lifetime
  {
    private readonly List<Action> myActions = new List<Action>();
    public static readonly Lifetime Eternal = new Lifetime();
    public LifetimeStatus Status { get; private set; }

    public void OnTermination(Action action)
    {
      lock (myActions)
        if (Status == LifetimeStatus.Alive) { myActions.Add(action); return; }
      action();
    }

    public void OnTermination(IDisposable disposable) => OnTermination(disposable.Dispose);

    internal void Terminate()
    {
      Action[] actions;
      lock (myActions)
      {
        if (Status != LifetimeStatus.Alive) return;
        Status = LifetimeStatus.Terminating;
        actions = myActions.AsEnumerable().Reverse().ToArray();
        myActions.Clear();
      }
      foreach (var action in actions) action();
      Status = LifetimeStatus.Terminated;
    }
  }

  public interface IProperty<T>
  {
    T Value { get; set; }
    ISignal<PropertyChangeEventArgs<T>> Change { get; }
    void SetValue(T value);
  }

  public sealed class PropertyChangeEventArgs<T>
  {
    public PropertyChangeEventArgs(T @new) { New = @new; }
    public T New { get; }
  }

  /// <summary>A value that raises Change when it is set to something new.</summary>
  public class Property<T> : IProperty<T>
  {
    private T myValue;
    public Property(Lifetime lifetime, string name, T value = default) { myValue = value; }
    public Property(string name) { }
    public ISignal<PropertyChangeEventArgs<T>> Change { get; } = new Signal<PropertyChangeEventArgs<T>>("Change");
    public T Value { get => myValue; set => SetValue(value); }
    public void SetValue(T value)
    {
      if (EqualityComparer<T>.Default.Equals(myValue, value)) return;
      myValue = value;
      ((Signal<PropertyChangeEventArgs<T>>)Change).Fire(new PropertyChangeEventArgs<T>(value));
    }
  }

  public interface ISignal<T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
  }

  public class Signal<T> : ISignal<T>
  {
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();
    public Signal(string name) { }

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      lock (myHandlers) myHandlers.Add(handler);
      lifetime.OnTermination(() => { lock (myHandlers) myHandlers.Remove(handler); });
    }

    public void Fire(T value)
    {
      Action<T>[] handlers;
      lock (myHandlers) handlers = myHandlers.ToArray();
      foreach (var handler in handlers) handler(value);
    }
  }

  public interface ISimpleSignal { }

  public class SimpleSignal : Signal<object>, ISimpleSignal
  {
    public SimpleSignal(Lifetime lifetime, string name) : base(name) { }
  }

  /// <summary>A collection that asks its listeners before an item is added or removed.</summary>
  public interface ICollectionEvents<T> : IEnumerable<T>
  {
    ISignal<BeforeAddRemoveEventArgs<T>> BeforeAddRemove { get; }
    void Add(T item);
    void RemoveRange(IEnumerable<T> items);
  }

  public sealed class BeforeAddRemoveEventArgs<T>
  {
    public BeforeAddRemoveEventArgs(T value, bool isAdding) { Value = value; IsAdding = isAdding; }
    public T Value { get; }
    public bool IsAdding { get; }
    public bool Cancel { get; set; }
  }

  public class CollectionEvents<T> : ICollectionEvents<T>
  {
    private readonly List<T> myItems = new List<T>();
    public CollectionEvents(Lifetime lifetime, string name, IEnumerable<T> items = null)
    {
      if (items != null) foreach (var item in items) Add(item);
    }

    public ISignal<BeforeAddRemoveEventArgs<T>> BeforeAddRemove { get; } = new Signal<BeforeAddRemoveEventArgs<T>>("BeforeAddRemove");

    private bool Allowed(T item, bool adding)
    {
      var args = new BeforeAddRemoveEventArgs<T>(item, adding);
      ((Signal<BeforeAddRemoveEventArgs<T>>)BeforeAddRemove).Fire(args);
      return !args.Cancel;
    }

    public void Add(T item) { if (Allowed(item, true)) lock (myItems) myItems.Add(item); }

    public void RemoveRange(IEnumerable<T> items)
    {
      foreach (var item in items.ToList())
        if (Allowed(item, false)) lock (myItems) myItems.Remove(item);
    }

    public IEnumerator<T> GetEnumerator() { lock (myItems) return myItems.ToList().GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public static class DataFlowEx
  {
    /// <summary>A property that always holds the negation of the source.</summary>
    public static IProperty<bool> Invert(this IProperty<bool> source, Lifetime lifetime)
    {
      var result = new Property<bool>(lifetime, "Inverted", !source.Value);
      source.Change.Advise(lifetime, args => result.SetValue(!args.New));
      return result;
    }

    public static void Advise_HasNew<T>(this ISignal<PropertyChangeEventArgs<T>> signal, Lifetime lifetime, Action<PropertyChangeEventArgs<T>> handler)
      => signal.Advise(lifetime, handler);

    public static void Advise_NoAcknowledgement<T>(this ISignal<T> signal, Lifetime lifetime, Action<T> handler)
      => signal.Advise(lifetime, handler);
  }
}

namespace JetBrains.Util
{
  public enum LoggingLevel { OFF, FATAL, ERROR, WARN, INFO, VERBOSE, TRACE }

  public interface ILogger
  {
    bool IsEnabled(LoggingLevel level);
    void Log(LoggingLevel level, string message);
  }

  public static class LoggerEx
  {
    private static void Write(ILogger logger, LoggingLevel level, string format, object[] args)
    {
      if (logger.IsEnabled(level))
        logger.Log(level, args == null || args.Length == 0 ? format : string.Format(format, args));
    }

    public static void Verbose(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.VERBOSE, format, args);
    public static void Info(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.INFO, format, args);
    public static void Warn(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.WARN, format, args);
    public static void Error(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.ERROR, format, args);
    /// <summary>An error meant for the user rather than for the log.</summary>
    public static void ErrorOuterWorld(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.ERROR, format, args);
  }

  public interface ILazy<out T> { T Value { get; } }

  /// <summary>A file system path; the empty path stands for none.</summary>
  public sealed class FileSystemPath : IEquatable<FileSystemPath>
  {
    public static readonly FileSystemPath Empty = new FileSystemPath("");
    public string FullPath { get; }
    private FileSystemPath(string path) { FullPath = path; }

    public static FileSystemPath TryParse(string path)
    {
      if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return Empty;
      return new FileSystemPath(path.Replace('\\', '/'));
    }

    /// <summary>
    /// Parse only forwards to TryParse here, so a path that is not valid gives Empty; the
    /// platform's Parse throws on such a path instead.
    /// </summary>
    public static FileSystemPath Parse(string path) => TryParse(path);
    public bool IsEmpty => FullPath.Length == 0;
    public string Name => Path.GetFileName(FullPath.TrimEnd('/'));
    public string NameWithoutExtension => Path.GetFileNameWithoutExtension(FullPath);
    public string ExtensionNoDot => Path.GetExtension(FullPath).TrimStart('.');
    public FileSystemPath Directory => IsEmpty ? Empty : TryParse(Path.GetDirectoryName(Path.GetFullPath(FullPath)));
    public bool ExistsFile => !IsEmpty && File.Exists(FullPath);
    public bool ExistsDirectory => !IsEmpty && System.IO.Directory.Exists(FullPath);

    /// <summary>A relative path is resolved against this one; an absolute one stays as it is.</summary>
    public FileSystemPath Combine(string relative)
      => string.IsNullOrEmpty(relative) ? this : TryParse(Path.GetFullPath(Path.Combine(FullPath, relative.Replace('\\', '/'))));

    public static FileSystemPath operator /(FileSystemPath path, string relative) => path.Combine(relative);
    public static FileSystemPath operator /(FileSystemPath path, RelativePath relative) => path.Combine(relative.ToString());

    public FileSystemPath ChangeExtension(string extension)
      => TryParse(FullPath.Substring(0, FullPath.Length - Path.GetExtension(FullPath).Length) + extension);

    public string MakeRelativeTo(FileSystemPath directory) => Path.GetRelativePath(directory.FullPath, FullPath).Replace('\\', '/');
    public string QuoteIfNeeded() => FullPath.Contains(' ') ? "\"" + FullPath + "\"" : FullPath;
    public override string ToString() => FullPath;
    public bool Equals(FileSystemPath other) => other != null && string.Equals(FullPath, other.FullPath, StringComparison.Ordinal);
    public override bool Equals(object obj) => Equals(obj as FileSystemPath);
    public override int GetHashCode() => FullPath.GetHashCode();
  }

  /// <summary>A path relative to some root; backslashes and slashes both separate its parts.</summary>
  public sealed class RelativePath
  {
    private readonly string myPath;
    private RelativePath(string path) { myPath = path; }
    public static RelativePath Parse(string path) => new RelativePath(path.Replace('\\', '/').Trim('/'));
    public override string ToString() => myPath;
    public override bool Equals(object obj) => obj is RelativePath other && other.myPath == myPath;
    public override int GetHashCode() => myPath.GetHashCode();
  }

  public static class FileSystemPathEx
  {
    public static bool IsNullOrEmpty(this FileSystemPath path) => path == null || path.IsEmpty;

    /// <summary>Creates the file (and its folder) and hands its stream to the writer.</summary>
    public static void WriteStream(this FileSystemPath path, Action<Stream> writer)
    {
      var directory = Path.GetDirectoryName(Path.GetFullPath(path.FullPath));
      if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
      using (var stream = File.Create(path.FullPath))
        writer(stream);
    }
  }

  /// <summary>A version with up to four numeric parts.</summary>
  public sealed class Version2 : IComparable<Version2>
  {
    private readonly Version myVersion;
    private Version2(Version version) { myVersion = version; }
    public int Major => myVersion.Major;
    public int Minor => myVersion.Minor;
    public static Version2 TryParse(string text)
      => Version.TryParse(text?.Contains('.') == true ? text : text + ".0", out var version) ? new Version2(version) : null;
    public int CompareTo(Version2 other) => myVersion.CompareTo(other.myVersion);
    public override string ToString() => myVersion.ToString();
  }

  public static class EmptyList<T>
  {
    public static readonly IList<T> Instance = Array.Empty<T>();
    public static readonly IReadOnlyCollection<T> ReadOnly = Array.Empty<T>();
  }

  public static class EmptyArray { public static T[] GetInstance<T>() => Array.Empty<T>(); }

  public static class ArrayUtil
  {
    public static T[] Add<T>(T item, T[] items) => new[] { item }.Concat(items ?? Array.Empty<T>()).ToArray();
  }

  public static class FuncEx { public static bool Identity(bool value) => value; }

  public static class JetPredicate<T> { public static readonly Predicate<T> True = _ => true; }

  /// <summary>A small list to gather items in a loop.</summary>
  public struct LocalList<T>
  {
    private List<T> myItems;
    public void Add(T item) => (myItems ??= new List<T>()).Add(item);
    public IReadOnlyCollection<T> ReadOnlyList() => (IReadOnlyCollection<T>)myItems ?? Array.Empty<T>();
  }

  public static class CollectionUtil
  {
    public static bool CountIs<T>(this IEnumerable<T> items, int count) => items.Take(count + 1).Count() == count;
    public static bool HasMoreThan<T>(this IEnumerable<T> items, int count) => items.Skip(count).Any();
    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();
    public static bool IsNotEmpty<T>(this IEnumerable<T> items) => items != null && items.Any();
    public static bool IsSingle<T>(this IEnumerable<T> items) => items.CountIs(1);
    public static T SingleItem<T>(this IEnumerable<T> items) => items.Single();
    public static T[] AsArray<T>(this IEnumerable<T> items) => items as T[] ?? items.ToArray();
    public static IReadOnlyList<T> AsReadOnly<T>(this T[] items) => items;
    public static IList<T> ToIList<T>(this IEnumerable<T> items) => items.ToList();
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items.Where(item => item != null);
    public static IEnumerable<TResult> SelectNotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) where TResult : class
      => items.Select(selector).Where(item => item != null);
    public static HashSet<T> ToJetHashSet<T>(this IEnumerable<T> items) => new HashSet<T>(items);
    public static string AggregateString<T>(this IEnumerable<T> items, string separator, Action<StringBuilder, T> append)
    {
      var builder = new StringBuilder();
      foreach (var item in items)
      {
        if (builder.Length > 0) builder.Append(separator);
        append(builder, item);
      }
      return builder.ToString();
    }
  }

  public static class Assertion
  {
    public static T NotNull<T>(this T value, string message = null) where T : class
      => value ?? throw new InvalidOperationException(message ?? "Value is null");
  }

  public static class StringUtil
  {
    public static bool IsEmpty(this string text) => string.IsNullOrEmpty(text);
    public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);
    public static bool IsNullOrWhitespace(this string text) => string.IsNullOrWhiteSpace(text);
  }
}

namespace JetBrains.Util.Logging
{
  /// <summary>The process-wide logger; the host points it at the console.</summary>
  public static class Logger
  {
    public static Util.ILogger Interface { get; set; } = new NullLogger();

    /// <summary>Reports a broken expectation as an error without stopping the run.</summary>
    public static void Fail(string message) => Util.LoggerEx.Error(Interface, message);

    private sealed class NullLogger : Util.ILogger
    {
      public bool IsEnabled(Util.LoggingLevel level) => false;
      public void Log(Util.LoggingLevel level, string message) { }
    }
  }
}

namespace JetBrains.Diagnostics
{
  internal static class NamespaceAnchor { }
}
