/*
 * Reads the InspectCode command line into InspectCodeSettingsData through the shared
 * ProductCommandLineArguments base. ProcessSettings takes the single non-keyed parameter as the
 * solution path and rejects more than one. It accepts a missing solution only for issue-type
 * dumping or config creation. Help and version requests are answered from flags in SettingsRaw,
 * and each error path prints usage and a pointer to /help before returning Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.CommandLine.Common;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.Common.Options;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [EnvironmentComponent]
  public sealed class InspectCodeCommandLineArguments : ProductCommandLineArguments<InspectCodeSettingsData>
  {
    public InspectCodeCommandLineArguments(Lifetime lifetime, IProductNameAndVersion product, ICommandLine commandLine)
      : base(product, commandLine, lifetime)
    {
    }

    /// <summary>
    /// Debug mode follows the /debug option kept in the raw settings data.
    /// </summary>
    public override bool IsDebug => SettingsRaw.Debug;

    protected override ParseCommandLineResult ProcessSettings(ICommandLine commandLine)
    {
      IList<string> nonKeyedParameters = commandLine.NonKeyedParameters;
      // Exactly one positional argument becomes the solution path, and two or more is an error.
      // With none, whatever SolutionFile already holds is kept.
      if (nonKeyedParameters.CountIs(1))
        SettingsRaw.SolutionFile = nonKeyedParameters.Single();
      else if (nonKeyedParameters.HasMoreThan(1))
      {
        OutputUtil.WriteLineError("Specify only one solution file");
        ShowUsage();
        AdvertiseHelp();
        return ParseCommandLineResult.Error;
      }
      // A missing solution is tolerated only in modes that need none: dumping issue types, or the
      // config-create key.
      if (SettingsRaw.SolutionFile.IsEmpty())
      {
        if (SettingsRaw.DumpIssuesTypes)
          return ParseCommandLineResult.Ok;
        if (commandLine.IsKeyDefined("config-create", false))
          return ParseCommandLineResult.Ok;
        OutputUtil.WriteLineError("Solution file is not specified");
        ShowUsage();
        AdvertiseHelp();
        return ParseCommandLineResult.Error;
      }
      return ParseCommandLineResult.Ok;
    }

    protected override bool IsShowHelp() => SettingsRaw.ShowHelp;

    protected override bool IsShowVersion() => SettingsRaw.ShowVersion;

    /// <summary>
    /// Usage is printed before the base help text, and a worked example follows it.
    /// </summary>
    protected override void ShowHelp()
    {
      ShowUsage();
      base.ShowHelp();
      OutputUtil.WriteLineOutput("Example:");
      OutputUtil.WriteLineOutput("  {0} /caches-home=\"C:\\Temp\\DFCache\" /o=\"report.xml\" \"C:\\src\\MySolution.sln\"", Product.ProductName + ".exe");
    }

    private void ShowUsage() => OutputUtil.WriteLineOutput("Usage: {0} [options] [project file]", Product.ProductName + ".exe");

    private void AdvertiseHelp() => OutputUtil.WriteLineOutput("Show help: {0} /help", Product.ProductName + ".exe");
  }
}
