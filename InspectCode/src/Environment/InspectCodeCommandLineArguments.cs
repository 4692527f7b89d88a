/*
 * Validates InspectCode's parsed command line before the product starts, and prints usage and help
 * text. ProcessSettings takes the positional argument as the solution file. It allows a missing
 * solution only for issue-type dumping or config creation, and rejects conflicting build flags.
 * Each rejection returns a permanent negative verdict. Help, version and verbosity read the same
 * SettingsRaw object and treat a null one as unset, and the usage lines name the running assembly.
 */
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Application.Hosting;
using JetBrains.CommandLine.InspectCode.Environment.Settings;
using JetBrains.Diagnostics;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;
using JetBrains.Util;
using JetBrains.Util.Console;

namespace JetBrains.CommandLine.InspectCode.Environment;

[EnvironmentComponent]
[ZoneMarker(typeof(IBatchToolEnvironmentZone))]
public class InspectCodeCommandLineArguments : ProductCommandLineArguments<InspectCodeSettingsData>,
  IProductCommandLineArguments<SettingsData>
{
  /// <summary>
  /// Filled once by the static constructor with the executing assembly's simple name, and used in
  /// every usage, help and example line.
  /// </summary>
  private static readonly string ourExeName;

  private readonly ILogger myLogger;

  public InspectCodeCommandLineArguments(
    ILogger logger,
    IHostProductInfo hostProductInfo,
    IProductCommandLine commandLine,
    ConsoleLoggerMixin consoleLoggerMixin = null,
    IComponentContainer componentContainer = null,
    EnvironmentPartCatalogSet partCatalogSet = null,
    IContainerComposing containerComposing = null) :
    base(logger, hostProductInfo, commandLine, consoleLoggerMixin, componentContainer, partCatalogSet,
      containerComposing)
  {
    myLogger = logger;
  }

  static InspectCodeCommandLineArguments()
  {
    ourExeName = Assembly.GetExecutingAssembly().GetName().Name;
  }

  protected override ProductCanBeStartedVerdict ProcessSettings(ICommandLine commandLine)
  {
    var nonKeyedParameters = commandLine.NonKeyedParameters;

    // Exactly one positional argument becomes the solution file. With none,
    // SettingsRaw.SolutionFile is left as it was, and two or more are rejected.
    if (nonKeyedParameters.CountIs(1))
    {
      SettingsRaw.SolutionFile = nonKeyedParameters.Single();
    }
    else if (nonKeyedParameters.HasMoreThan(1))
    {
      var result = LogVerdict(ProductCanBeStartedVerdict.NegativePermanentByError("Specify only one solution file"));
      ShowUsage();
      AdvertiseHelp();
      return result;
    }

    if (SettingsRaw.SolutionFile.IsEmpty())
    {
      // Both exemptions are checked before the error, so issue-type dumping and the config-create
      // key can start without any solution.
      if (SettingsRaw.DumpIssuesTypes) return LogVerdict(ProductCanBeStartedVerdict.Affirmative(null));
      if (commandLine.IsKeyDefined("config-create")) return LogVerdict(ProductCanBeStartedVerdict.Affirmative(null));

      var result = LogVerdict(ProductCanBeStartedVerdict.NegativePermanentByError("Solution file is not specified"));
      ShowUsage();
      AdvertiseHelp();
      return result;
    }

    // Build and NoBuild are nullable, so only both explicitly true is an error; null counts as not
    // given.
    if (SettingsRaw.Build == true)
      if (SettingsRaw.NoBuild == true)
        return LogVerdict(ProductCanBeStartedVerdict.NegativePermanentByError("Specify either '--build' or '--no-build'"));

    // Unlike the failure paths, this success verdict is returned without going through LogVerdict.
    return ProductCanBeStartedVerdict.Affirmative(null);
  }

  protected override bool IsShowHelp() => SettingsRaw?.ShowHelp ?? false;

  protected override bool IsShowVersion() => SettingsRaw?.ShowVersion ?? false;

  protected override void ShowHelp()
  {
    ShowUsage();
    base.ShowHelp();
    OutputUtil.WriteLineOutput("Example:");
    OutputUtil.WriteLineOutput(@"  {0} --caches-home=""C:\Temp\Cache"" -o=""report.xml"" ""C:\src\MySolution.sln""",
      ourExeName);
  }

  /// <summary>
  /// Debug overrides an explicit verbosity: Debug true gives VERBOSE whatever Verbosity holds, and
  /// a null SettingsRaw yields null.
  /// </summary>
  protected override LoggingLevel? Verbosity =>
    SettingsRaw?.Debug == true
      ? LoggingLevel.VERBOSE
      : SettingsRaw?.Verbosity;

  private void ShowUsage()
  {
    OutputUtil.WriteLineOutput("Usage: {0} [options] [solution or project file]", ourExeName);
  }

  private void AdvertiseHelp()
  {
    OutputUtil.WriteLineOutput("Show help: {0} --help", ourExeName);
  }

  SettingsData IProductCommandLineArguments<SettingsData>.SettingsRaw => base.SettingsRaw;
}
