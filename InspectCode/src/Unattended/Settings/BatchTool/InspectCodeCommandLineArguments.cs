/*
 * Parses the InspectCode command line on top of the shared product argument parser. The single
 * non-keyed argument becomes the solution file, while help, version and verbosity are read from
 * the parsed settings. ProcessSettings accepts at most one positional argument. More than one, or
 * none without a mode that allows it, prints usage and a help hint and returns ERROR. The explicit
 * interface property exposes the same settings object under the base SettingsData type.
 */
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Hosting;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.CachesHome;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util.Logging;
using JetBrains.Util;
using JetBrains.Util.Console;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings.BatchTool
{
  [ShellComponent]
  public sealed class InspectCodeCommandLineArguments : ProductCommandLineArguments<InspectCodeSettingsData>, IProductCommandLineArguments<SettingsData>
  {
    private const string ExeName = "InspectCode.exe";

    public InspectCodeCommandLineArguments(IToolLogger logger, IHostProductInfo hostProductInfo, ICommandLine commandLine)
      : base(logger, hostProductInfo, commandLine)
    {
    }

    protected override ParseCommandLineResult ProcessSettings(ICommandLine commandLine)
    {
      var nonKeyedParameters = commandLine.NonKeyedParameters;
      // With exactly one positional value, that value overrides SettingsRaw.SolutionFile. With
      // none, the field keeps whatever it already held.
      if (nonKeyedParameters.CountIs(1))
        SettingsRaw.SolutionFile = nonKeyedParameters.Single();
      else if (nonKeyedParameters.HasMoreThan(1))
      {
        Logger.Log(GetType().Name, LoggingLevel.ERROR, "Specify only one solution file");
        ShowUsage();
        AdvertiseHelp();
        return ParseCommandLineResult.ERROR;
      }

      // This point is reached with zero or one positional argument. An empty solution path is
      // accepted in two cases: issue-type dumping, and runs where the config-create key is
      // defined.
      if (StringUtil.IsEmpty(SettingsRaw.SolutionFile))
      {
        if (SettingsRaw.DumpIssuesTypes)
          return ParseCommandLineResult.CONTINUE;

        if (commandLine.IsKeyDefined("config-create", false))
          return ParseCommandLineResult.CONTINUE;

        Logger.Log(GetType().Name, LoggingLevel.ERROR, "Solution file is not specified");
        ShowUsage();
        AdvertiseHelp();
        return ParseCommandLineResult.ERROR;
      }

      return ParseCommandLineResult.CONTINUE;
    }

    protected override bool IsShowHelp()
    {
      // A null SettingsRaw counts as no request, and the same holds for ShowVersion below.
      return SettingsRaw?.ShowHelp ?? false;
    }

    protected override bool IsShowVersion()
    {
      return SettingsRaw?.ShowVersion ?? false;
    }

    protected override void ShowHelp()
    {
      ShowUsage();
      // The base help comes after the usage line, and the example is printed last.
      base.ShowHelp();

      OutputUtil.WriteLineOutput("Example:");
      OutputUtil.WriteLineOutput("  {0} --caches-home=\"C:\\Temp\\Cache\" -o=\"report.xml\" \"C:\\src\\MySolution.sln\"", ExeName);
    }

    public override LoggingLevel? Verbosity
    {
      get
      {
        // object.Equals is true only when SettingsRaw exists and Debug is true. In that case
        // VERBOSE overrides any explicit verbosity. Otherwise the verbosity is passed through, or
        // null when there are no settings.
        if (object.Equals(true, SettingsRaw?.Debug))
          return LoggingLevel.VERBOSE;
        return SettingsRaw?.Verbosity;
      }
    }

    private void ShowUsage()
    {
      OutputUtil.WriteLineOutput("Usage: {0} [options] [project file]", ExeName);
    }

    private void AdvertiseHelp()
    {
      OutputUtil.WriteLineOutput("Show help: {0} --help", ExeName);
    }

    SettingsData IProductCommandLineArguments<SettingsData>.SettingsRaw => SettingsRaw;
  }
}
