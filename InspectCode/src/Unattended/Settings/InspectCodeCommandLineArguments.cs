/*
 * Parses InspectCode's command line into InspectCodeSettingsData through the shared product
 * argument base class, then checks the positional arguments. One solution file is required unless
 * the run only dumps issue types or creates a config. Help, version and debug answers are read
 * straight from the parsed raw settings. Each error prints a message, the usage line and a pointer
 * to --help before returning Error.
 */
using System.Linq;
using JetBrains.Application;
using JetBrains.CommandLine.Common.Console.Util;
using JetBrains.Annotations;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings
{
  [ShellComponent]
  public sealed class InspectCodeCommandLineArguments : 
    ProductCommandLineArguments<InspectCodeSettingsData>
  {
    const string ExeName = "InspectCode.exe";

    public InspectCodeCommandLineArguments(
      IHostProductInfo hostProductInfo, 
      ICommandLine commandLine) : 
        base(hostProductInfo, commandLine)
    {
    }

    public override bool IsDebug
    {
      get { return SettingsRaw.Debug; }
    }

    protected override ParseCommandLineResult ProcessSettings(ICommandLine commandLine)
    {
      var files = commandLine.NonKeyedParameters;
      // Exactly one non-keyed parameter becomes the solution file. Two or more is an error. None
      // leaves SolutionFile as it was, for the emptiness check below.
      if (files.CountIs(1))
        SettingsRaw.SolutionFile = files.Single();
      else if (files.HasMoreThan(1))
      {
        OutputUtil.WriteLineError("Specify only one solution file");
        ShowUsage();
        AdvertiseHelp();
        return ParseCommandLineResult.Error;
      }

      // An empty solution path is accepted only when dumping issue types or when the config-create
      // key is present; otherwise parsing fails.
      if (SettingsRaw.SolutionFile.IsEmpty())
      {
        if (SettingsRaw.DumpIssuesTypes)
          return ParseCommandLineResult.Ok;

        if (commandLine.IsKeyDefined("config-create"))
          return ParseCommandLineResult.Ok;

        OutputUtil.WriteLineError("Solution file is not specified");
        ShowUsage();
        AdvertiseHelp();
        return ParseCommandLineResult.Error;
      }

      return ParseCommandLineResult.Ok;
    }

    protected override bool IsShowHelp()
    {
      return SettingsRaw.ShowHelp;
    }

    protected override bool IsShowVersion()
    {
      return SettingsRaw.ShowVersion;
    }

    /// <summary>
    /// Help prints the usage line first, then the base class help, then a sample invocation built
    /// from ExeName.
    /// </summary>
    protected override void ShowHelp()
    {
      ShowUsage();

      base.ShowHelp();

      OutputUtil.WriteLineOutput("Example:");
      OutputUtil.WriteLineOutput(
        "  {0} --caches-home=\"C:\\Temp\\Cache\" -o=\"report.xml\" \"C:\\src\\MySolution.sln\"",
        ExeName);
    }

    private void ShowUsage()
    {
      OutputUtil.WriteLineOutput("Usage: {0} [options] [project file]", ExeName);
    }

    private void AdvertiseHelp()
    {
      OutputUtil.WriteLineOutput("Show help: {0} --help", ExeName);
    }
  }
}
