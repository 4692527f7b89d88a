/*
 * Entry points that hand the whole run to the shared CommandLineProgram runner, with the
 * InspectCode environment zone selected, and return its exit code.
 */
using System;
using System.Reflection;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.CommandLine.InspectCode.Environment;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Application;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode
{
  public class InspectCodeProgram
  {
    /// <summary>
    /// The main thread runs in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
      return CommandLineProgram.Run<IInspectCodeConsoleEnvironmentZone, InspectCodeProductInfo>("InspectCode", args);
    }

    public static int Main(Assembly assembly, HostInfo hostInfo, ICommandLineProductInfo productInfo, string[] args, params IJetHostMixin[] mixins)
    {
      // The host-supplied overload adds a CustomComponentHostMixin bound to the given assembly to
      // the caller's mixins before running.
      return CommandLineProgram.Main(assembly, typeof(IInspectCodeConsoleEnvironmentZone), hostInfo, productInfo, args,
        ArrayUtil.Add<IJetHostMixin>(new CustomComponentHostMixin(() => assembly), mixins));
    }
  }
}
