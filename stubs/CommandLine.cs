// Stand-in for the command-line tools library and its host: option parsing from [Option]
// attributes, help, version, XML config files, console logging and the start of the tool.
// Written for this tool from its callers; not the library's own code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.Components;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Application.Hosting;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Lifetimes;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;
using JetBrains.Util;
using JetBrains.Util.Console;

namespace JetBrains.Application.Hosting
{
  public interface ICommandLine
  {
    IReadOnlyList<string> Arguments { get; }
    IReadOnlyList<string> NonKeyedParameters { get; }
    FileSystemPath StartupDirectory { get; }
    bool IsKeyDefined(string key);
  }

  public interface IProductCommandLine : ICommandLine { }

  public sealed class ProductCommandLine : IProductCommandLine
  {
    public ProductCommandLine(string[] args, FileSystemPath startupDirectory)
    {
      Arguments = args;
      StartupDirectory = startupDirectory;
    }

    public IReadOnlyList<string> Arguments { get; }
    public IReadOnlyList<string> NonKeyedParameters => Arguments.Where(a => !OptionsParser.IsKey(a)).ToList();
    public FileSystemPath StartupDirectory { get; }

    public bool IsKeyDefined(string key)
      => Arguments.Where(OptionsParser.IsKey).Any(a => string.Equals(OptionsParser.KeyOf(a), key, StringComparison.OrdinalIgnoreCase));
  }
}

namespace JetBrains.Application.Environment.HostParameters
{
  public interface IJetHostMixin { }

  public interface IHostProductInfo : BuildScript.IProductInfo { }
}

namespace JetBrains.Util.Console
{
  /// <summary>The console logger: what it shows is set by the verbosity.</summary>
  public sealed class ConsoleLoggerMixin : IJetHostMixin, ILogger
  {
    public LoggingLevel Level { get; set; } = LoggingLevel.INFO;
    public bool IsEnabled(LoggingLevel level) => level != LoggingLevel.OFF && level <= Level;

    public void Log(LoggingLevel level, string message)
    {
      lock (this)
        if (level <= LoggingLevel.WARN) System.Console.Error.WriteLine((level == LoggingLevel.WARN ? "Warning: " : "Error: ") + message);
        else System.Console.Out.WriteLine(message);
    }
  }
}

namespace JetBrains.Application.Environment
{
  public sealed class ProductCanBeStartedVerdict
  {
    private ProductCanBeStartedVerdict(bool isPositive, string message) { IsPositive = isPositive; Message = message; }
    public bool IsPositive { get; }
    public string Message { get; }
    public static ProductCanBeStartedVerdict Affirmative(string message) => new ProductCanBeStartedVerdict(true, message);
    public static ProductCanBeStartedVerdict NegativePermanentByError(string message) => new ProductCanBeStartedVerdict(false, message);
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment
{
  public interface IBatchToolEnvironmentZone : global::JetBrains.Application.BuildScript.Application.Zones.IZone { }
  public interface IConsoleEnvironmentZone : global::JetBrains.Application.BuildScript.Application.Zones.IZone { }

  public interface ICommandLineProductInfo { }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Options
{
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
  public sealed class OptionAttribute : Attribute
  {
    public string Key { get; set; }
    public string ShortKey { get; set; }
    public string Description { get; set; }
    public object DefaultValue { get; set; }
  }

  public static class OptionsUtils
  {
    /// <summary>A relative path is taken from the startup directory; none stays null.</summary>
    public static FileSystemPath ToAbsolute(FileSystemPath startupDirectory, string path)
      => string.IsNullOrEmpty(path) ? null : startupDirectory.Combine(path);
  }

  public sealed class OptionException : Exception
  {
    public OptionException(string message) : base(message) { }
  }

  /// <summary>Fills an options object from --key=value, -short=value and --flag arguments.</summary>
  public static class OptionsParser
  {
    public static bool IsKey(string arg) => arg.Length > 1 && arg[0] == '-';
    public static string KeyOf(string arg) => arg.TrimStart('-').Split('=')[0];

    public static IEnumerable<(PropertyInfo property, OptionAttribute[] options)> Options(Type type)
      => type.GetProperties().Select(p => (p, p.GetCustomAttributes<OptionAttribute>().ToArray())).Where(x => x.Item2.Length > 0)
        .OrderBy(x => x.p.DeclaringType == type ? 0 : 1);

    public static void Parse(IEnumerable<string> args, object target)
    {
      var options = Options(target.GetType()).ToList();
      var seenArrays = new HashSet<PropertyInfo>();
      foreach (var arg in args.Where(IsKey))
      {
        var key = KeyOf(arg);
        var eq = arg.IndexOf('=');
        var value = eq < 0 ? null : arg.Substring(eq + 1);
        var property = options.FirstOrDefault(o => o.options.Any(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase)
                                                                    || string.Equals(a.ShortKey, key, StringComparison.OrdinalIgnoreCase))).property
                       ?? throw new OptionException($"Unknown option '{arg}'");
        var type = property.PropertyType;
        if (type.IsArray)
        {
          var element = type.GetElementType();
          var old = seenArrays.Add(property) ? Array.Empty<object>() : ((Array)property.GetValue(target)).Cast<object>();
          var separators = element.IsEnum ? new[] { ';', ',' } : new[] { ';' };
          var items = (value ?? throw new OptionException($"Option '{arg}' needs a value"))
            .Split(separators, StringSplitOptions.RemoveEmptyEntries).Select(v => Convert(v, element, arg));
          var all = old.Concat(items).ToArray();
          var array = Array.CreateInstance(element, all.Length);
          Array.Copy(all, array, all.Length);
          property.SetValue(target, array);
        }
        else
          property.SetValue(target, Convert(value, type, arg, TypeDescriptor.GetProperties(target)[property.Name].Converter));
      }
    }

    /// <summary>A value of a single option goes through its property's converter, the one its [TypeConverter] names.</summary>
    private static object Convert(string value, Type type, string arg, TypeConverter converter = null)
    {
      var underlying = Nullable.GetUnderlyingType(type) ?? type;
      if (underlying == typeof(bool) && value == null) return true;
      if (value == null) throw new OptionException($"Option '{arg}' needs a value");
      if (underlying == typeof(string)) return value;
      if (underlying.IsEnum)
      {
        var name = Enum.GetNames(underlying).FirstOrDefault(n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase));
        return name != null ? Enum.Parse(underlying, name)
          : throw new OptionException($"Invalid value '{value}' of option '{arg}'. Allowed: {string.Join(", ", Enum.GetNames(underlying).Distinct(StringComparer.OrdinalIgnoreCase))}");
      }
      try { return (converter ?? TypeDescriptor.GetConverter(underlying)).ConvertFromInvariantString(value); }
      catch (Exception) { throw new OptionException($"Invalid value '{value}' of option '{arg}'"); }
    }

    public static void WriteHelp(Type type)
    {
      foreach (var (property, options) in Options(type))
      {
        var keys = string.Join(", ", options.Select(o => "--" + o.Key + (o.ShortKey != null ? " (-" + o.ShortKey + ")" : "")));
        var description = string.Join(" ", options.Select(o => o.Description).Where(d => d != null));
        OutputUtil.WriteLineOutput("  {0,-44} {1}", keys, description);
      }
    }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util
{
  public enum ParseCommandLineResult { Continue, CommandLineRequestHandled, CommandLineError }

  public enum ExitCodes { Success = 0, CriticalError = 1, CannotInspectSpecifiedFiles = 3 }

  public interface ICodeSettingsDataWithExtensions { }

  public interface IProductCommandLineArguments
  {
    ParseCommandLineResult CommandLineResult { get; }
    ParseCommandLineResult Process();
    string Serialize();
  }

  public interface IProductCommandLineArguments<out T> : IProductCommandLineArguments
  {
    T SettingsRaw { get; }
  }

  public static class OutputUtil
  {
    public static void WriteLineOutput(string format, params object[] args) => System.Console.Out.WriteLine(format, args);
  }

  public static class DumpUtil
  {
    /// <summary>True when there is no file to write, or the file can be created and written.</summary>
    public static bool CanDumpToFile(this FileSystemPath file, ILogger logger)
    {
      if (file.IsNullOrEmpty() || file.ExistsDirectory) return true;
      var existed = file.ExistsFile;
      try
      {
        using (new FileStream(file.FullPath, FileMode.OpenOrCreate, FileAccess.Write)) { }
        if (!existed) File.Delete(file.FullPath);
        return true;
      }
      catch (Exception e)
      {
        logger.ErrorOuterWorld("Can't write to the output file {0}: {1}", file, e.Message);
        return false;
      }
    }
  }

  /// <summary>Parses the command line into TSettings and decides whether the product can start.</summary>
  public abstract class ProductCommandLineArguments<TSettings> : IProductCommandLineArguments<TSettings>
    where TSettings : SettingsData, new()
  {
    private readonly ILogger myLogger;
    private readonly IHostProductInfo myHostProductInfo;
    private readonly IProductCommandLine myCommandLine;
    private readonly ConsoleLoggerMixin myConsoleLogger;

    protected ProductCommandLineArguments(ILogger logger, IHostProductInfo hostProductInfo, IProductCommandLine commandLine,
      ConsoleLoggerMixin consoleLoggerMixin, IComponentContainer componentContainer, EnvironmentPartCatalogSet partCatalogSet,
      IContainerComposing containerComposing)
    {
      myLogger = logger;
      myHostProductInfo = hostProductInfo;
      myCommandLine = commandLine;
      myConsoleLogger = consoleLoggerMixin;
    }

    public TSettings SettingsRaw { get; private set; }
    public ParseCommandLineResult CommandLineResult { get; private set; }

    protected abstract ProductCanBeStartedVerdict ProcessSettings(ICommandLine commandLine);
    protected abstract bool IsShowHelp();
    protected abstract bool IsShowVersion();
    protected abstract LoggingLevel? Verbosity { get; }

    protected virtual void ShowHelp()
    {
      OutputUtil.WriteLineOutput("Options:");
      OptionsParser.WriteHelp(typeof(TSettings));
    }

    protected ProductCanBeStartedVerdict LogVerdict(ProductCanBeStartedVerdict verdict)
    {
      if (!verdict.IsPositive) myLogger.ErrorOuterWorld(verdict.Message);
      return verdict;
    }

    /// <summary>Parses once; help, version and config-create end here.</summary>
    public ParseCommandLineResult Process()
    {
      SettingsRaw = new TSettings();
      try
      {
        OptionsParser.Parse(myCommandLine.Arguments, SettingsRaw);
        if (!string.IsNullOrEmpty(SettingsRaw.ConfigFile))
        {
          var file = myCommandLine.StartupDirectory.Combine(SettingsRaw.ConfigFile);
          using (var stream = File.OpenRead(file.FullPath))
            SettingsRaw = (TSettings)new XmlSerializer(typeof(TSettings)).Deserialize(stream);
          OptionsParser.Parse(myCommandLine.Arguments, SettingsRaw);
        }
      }
      catch (Exception e) when (e is OptionException || e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException)
      {
        myLogger.ErrorOuterWorld(e.InnerException?.Message ?? e.Message);
        return CommandLineResult = ParseCommandLineResult.CommandLineError;
      }

      if (Verbosity is { } verbosity) myConsoleLogger.Level = verbosity;

      if (IsShowHelp())
      {
        ShowHelp();
        return CommandLineResult = ParseCommandLineResult.CommandLineRequestHandled;
      }

      if (IsShowVersion())
      {
        OutputUtil.WriteLineOutput("{0} {1}", myHostProductInfo.ProductPresentableName, myHostProductInfo.VersionMarketingString);
        return CommandLineResult = ParseCommandLineResult.CommandLineRequestHandled;
      }

      if (!ProcessSettings(myCommandLine).IsPositive)
        return CommandLineResult = ParseCommandLineResult.CommandLineError;

      if (!string.IsNullOrEmpty(SettingsRaw.ConfigCreateFile))
      {
        var file = myCommandLine.StartupDirectory.Combine(SettingsRaw.ConfigCreateFile);
        var configCreate = SettingsRaw.ConfigCreateFile;
        SettingsRaw.ConfigCreateFile = null;
        file.WriteStream(stream => new XmlSerializer(typeof(TSettings)).Serialize(stream, SettingsRaw));
        OutputUtil.WriteLineOutput("Configuration file was written to {0}", configCreate);
        return CommandLineResult = ParseCommandLineResult.CommandLineRequestHandled;
      }

      return CommandLineResult = ParseCommandLineResult.Continue;
    }

    public string Serialize()
    {
      var writer = new StringWriter();
      new XmlSerializer(typeof(TSettings)).Serialize(writer, SettingsRaw);
      return writer.ToString();
    }
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings
{
  /// <summary>The options that every command-line tool takes.</summary>
  public class SettingsData : ICodeSettingsDataWithExtensions
  {
    public string SolutionFile { get; set; }

    [XmlIgnore, Option(Key = "help", ShortKey = "h", Description = "Show help and exit")]
    public bool ShowHelp { get; set; }

    [XmlIgnore, Option(Key = "version", ShortKey = "v", Description = "Show version and exit")]
    public bool ShowVersion { get; set; }

    [XmlIgnore, Option(Key = "config", Description = "Path to the file to read options from")]
    public string ConfigFile { get; set; }

    [XmlIgnore, Option(Key = "config-create", Description = "Write the given options to a configuration file and exit")]
    public string ConfigCreateFile { get; set; }

    [Option(Key = "verbosity", Description = "Display this amount of information in the log [OFF, FATAL, ERROR, WARN, INFO, VERBOSE, TRACE]")]
    public LoggingLevel? Verbosity { get; set; }

    [Option(Key = "debug", Description = "Show debugging messages (forces VERBOSE verbosity)")]
    public bool Debug { get; set; }

    [Option(Key = "caches-home", Description = "Path to the directory where produced caches will be stored")]
    public string CachesHomeDirectory { get; set; }

    [Option(Key = "toolset", Description = "MSBuild toolset version to use. Example: 14.0")]
    public string Toolset { get; set; }

    [Option(Key = "properties", Description = "MSBuild properties, Name=Value;Name2=Value2")]
    public string[] Properties { get; set; } = Array.Empty<string>();

    [Option(Key = "targets-for-references", Description = "MSBuild targets run to resolve references")]
    public string[] TargetsForReferences { get; set; } = Array.Empty<string>();

    [Option(Key = "targets-for-items", Description = "MSBuild targets run to collect items")]
    public string[] TargetsForItems { get; set; } = Array.Empty<string>();

    [Option(Key = "disable-settings-layers", ShortKey = "dsl", Description = "Disable the settings layers with the given ids or names")]
    public string[] DisableSettingsLayers { get; set; } = Array.Empty<string>();

    [Option(Key = "no-check-for-updates", Description = "Don't check for updates")]
    public bool NoCheckForUpdates { get; set; }

    [Option(Key = "build", Description = "Build the solution before the analysis")]
    public bool? Build { get; set; }

    [Option(Key = "no-build", Description = "Don't build the solution before the analysis")]
    public bool? NoBuild { get; set; }
  }

  public interface ICommandLineToolSettings
  {
    bool NoCheckForUpdates { get; }
    IReadOnlyDictionary<string, string> Properties { get; }
    string[] DisableSettingsLayers { get; }
    FileSystemPath CustomSettingsProfile { get; }
    FileSystemPath[] CustomSettingsProfiles { get; }
  }

  /// <summary>The layers of the custom profiles after the first, which the tool mounts itself; a later one outranks an earlier.</summary>
  [ShellComponent]
  public sealed class CustomSettingsProfilesLayers : IProvider<ISettingsStorageMountPoint>
  {
    public CustomSettingsProfilesLayers(DataFlow.Lifetime lifetime, ICommandLineToolSettings settings, ILogger logger)
    {
      var items = settings.CustomSettingsProfiles.Skip(1).Where(p => p.ExistsFile).Select((profile, index) =>
      {
        var storage = new SettingsStorageFlat(profile.Name, logger);
        FileSettingsStorageProviderBase.Load(profile, storage);
        logger.Info("Custom settings layer is mounted. Used file {0}", profile);
        return (ISettingsStorageMountPoint)new SettingsStorageMountPoint(storage, SettingsStorageMountPoint.MountPath.Default, MountPointFlags.None,
          SettingsStorageMountPointPriorityClasses.TemporaryOverrideWriteOperations + 2 + index, JetBrains.Application.Settings.IsAvailable.Always,
          new Dictionary<PropertyId, object> { { UserFriendlySettingsLayers.LayerId, profile.Name }, { UserFriendlySettingsLayers.DisplayName, profile.FullPath } });
      }).ToList();
      Items = new DataFlow.CollectionEvents<ISettingsStorageMountPoint>(lifetime, "CustomSettingsProfiles", items);
    }

    public DataFlow.ICollectionEvents<ISettingsStorageMountPoint> Items { get; }
  }

  /// <summary>The parsed options as the rest of the tool reads them; paths are absolute.</summary>
  public abstract class CommandLineToolSettings<TSettings> : ICommandLineToolSettings where TSettings : SettingsData
  {
    protected readonly TSettings myData;
    protected readonly FileSystemPath myStartupDirectory;

    protected CommandLineToolSettings(ILogger logger, IProductCommandLine commandLine, IProductCommandLineArguments<TSettings> productCommandLine)
    {
      myData = productCommandLine.SettingsRaw;
      myStartupDirectory = commandLine.StartupDirectory;
      SolutionFile = OptionsUtils.ToAbsolute(myStartupDirectory, myData?.SolutionFile) ?? FileSystemPath.Empty;
      var properties = new Dictionary<string, string>();
      foreach (var pair in (myData?.Properties ?? Array.Empty<string>()).SelectMany(p => p.Split(';', StringSplitOptions.RemoveEmptyEntries)))
      {
        var eq = pair.IndexOf('=');
        properties[eq < 0 ? pair.Trim() : pair.Substring(0, eq).Trim()] = eq < 0 ? "" : pair.Substring(eq + 1).Trim();
      }
      Properties = properties;
    }

    public FileSystemPath SolutionFile { get; }
    public FileSystemPath CachesHomeDirectory { get; protected set; }
    public bool Debug => myData?.Debug ?? false;
    public bool NoCheckForUpdates => myData?.NoCheckForUpdates ?? false;
    public IReadOnlyDictionary<string, string> Properties { get; }
    public string[] DisableSettingsLayers => myData?.DisableSettingsLayers ?? Array.Empty<string>();

    public FileSystemPath[] CustomSettingsProfiles => GetCustomSettingsProfiles().Select(p => myStartupDirectory.Combine(p)).ToArray();

    public FileSystemPath CustomSettingsProfile => CustomSettingsProfiles.FirstOrDefault() ?? FileSystemPath.Empty;

    protected abstract string[] GetCustomSettingsProfiles();

    public abstract bool IsValid(out string errorDescription);
  }
}

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.Application
{
  /// <summary>Makes the components of the given assembly part of the tool.</summary>
  public sealed class CustomComponentHostMixin : IJetHostMixin
  {
    public CustomComponentHostMixin(Func<Assembly> assembly) { Assembly = assembly; }
    public Func<Assembly> Assembly { get; }
  }

  /// <summary>The host: composes the containers of the active zones and runs the tool's main.</summary>
  public static class CommandLineProgram
  {
    public static int Run<TZone, TProductInfo>(string toolName, string[] args) where TProductInfo : ICommandLineProductInfo, new()
      => Main(typeof(TZone).Assembly, typeof(TZone), new HostInfo(toolName), new TProductInfo(), args);

    public static int Main(Assembly assembly, Type zone, HostInfo hostInfo, ICommandLineProductInfo productInfo, string[] args,
      params IJetHostMixin[] mixins)
    {
      // MSBuild, which evaluates the projects, comes from the installed .NET SDK.
      if (!Microsoft.Build.Locator.MSBuildLocator.IsRegistered) Microsoft.Build.Locator.MSBuildLocator.RegisterDefaults();
      var console = new ConsoleLoggerMixin();
      var previousLogger = JetBrains.Util.Logging.Logger.Interface;
      JetBrains.Util.Logging.Logger.Interface = console;
      var assemblies = new[] { typeof(CommandLineProgram).Assembly, zone.Assembly, assembly }
        .Concat(mixins.OfType<CustomComponentHostMixin>().Select(m => m.Assembly()));
      using var environmentLifetime = new LifetimeDefinition();
      try
      {
        var catalog = new PartCatalog(assemblies, zone);
        var environment = new ComponentContainer("Environment", null, environmentLifetime.Lifetime, catalog.Components(ComponentLevel.Environment));
        foreach (var instance in new object[] { console, catalog, hostInfo, productInfo, assembly,
                   new ProductCommandLine(args, FileSystemPath.TryParse(Directory.GetCurrentDirectory())) }.Concat(mixins))
          environment.Register(instance);

        // A handled request (help, version) or a command-line error goes on to the tool's main too, which decides the exit code.
        environment.GetComponent<IProductCommandLineArguments>().Process();
        environment.Compose();
        environment.Register(environment.GetComponent<InitializationStrategyProvider>().InitializationStrategy(environmentLifetime.Lifetime));

        using var shellLifetime = new LifetimeDefinition(environmentLifetime.Lifetime);
        var shell = new ComponentContainer("Shell", environment, shellLifetime.Lifetime, catalog.Components(ComponentLevel.Shell));
        ReSharper.Resources.Shell.Shell.Instance = shell;
        shell.Compose();

        var main = catalog.EntryPoints().Single();
        return (int)main.Invoke(null, main.GetParameters().Select(p => shell.Resolve(p, main)).ToArray());
      }
      catch (Exception e)
      {
        var inner = e is TargetInvocationException { InnerException: { } ie } ? ie : e;
        console.Log(LoggingLevel.ERROR, inner.ToString());
        return (int)ExitCodes.CriticalError;
      }
      finally
      {
        ReSharper.Resources.Shell.Shell.Instance = null;
        JetBrains.Util.Logging.Logger.Interface = previousLogger;
      }
    }
  }
}

namespace JetBrains.ReSharper.Resources.Shell
{
  /// <summary>The shell container of the running tool.</summary>
  public static class Shell
  {
    public static ComponentContainer Instance { get; internal set; }
  }
}
