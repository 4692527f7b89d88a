// Stand-in for the platform's environment: product and host information, version constants,
// initialization strategy, licensing interfaces and update checks. Not the platform's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Application.Components;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.BuildScript
{
  public interface IProductInfo
  {
    string ProductTechnicalName { get; }
    string ProductPresentableName { get; }
    string VersionMarketingString { get; }
  }

  public static class GlobalDefines
  {
    public const int MajorVersionNumber = 1;
    public const int MinorVersionNumber = 0;
    public const string FullMarketingVersionString = "1.0";
  }

  public static class UltimateLicensingConstants
  {
    public static readonly DateTime ProductBuiltDateUsedForSubscriptionCheck = new DateTime(2026, 1, 1);
  }

  /// <summary>The packages the application is made of: here, the loaded assemblies of the tool.</summary>
  [ShellComponent]
  public sealed class ApplicationPackagesLocallyInstalled { }
}

namespace JetBrains.Application.BuildScript.Application
{
  /// <summary>What the host knows of itself: its name.</summary>
  public sealed class HostInfo
  {
    public HostInfo(string hostName) { HostName = hostName; }
    public string HostName { get; }
  }

  [Environment.EnvironmentComponent]
  public sealed class ApplicationPackages { }

  /// <summary>The product information that the host shows.</summary>
  public abstract class HostProductInfoComponent : IHostProductInfo
  {
    private readonly ILazy<HostInfo> myHostInfo;

    protected HostProductInfoComponent(ILazy<HostInfo> hostInfo, ILazy<ApplicationPackages> apppkgs, ILogger logger, Assembly assemblyInPackage)
    {
      myHostInfo = hostInfo;
    }

    public virtual string ProductTechnicalName => myHostInfo.Value.HostName;
    public abstract string ProductPresentableName { get; }
    public abstract string CompanyNameLegal { get; }
    public abstract string CompanyName { get; }
    public abstract string VersionMarketingString { get; }
    public abstract string ProductUrl { get; }
    public abstract string ProductTwitterUrl { get; }
    public abstract string ProductUrlEvaluate { get; }
  }
}

namespace JetBrains.Util
{
  /// <summary>A version of the form major.minor.patch[-label].</summary>
  public sealed class JetSemanticVersion
  {
    private JetSemanticVersion(string text) { Text = text; }
    public string Text { get; }
    /// <summary>
    /// Any text is accepted and kept as it is, with no parts read out and nothing checked. The
    /// platform's parser splits the version into its numbers and label, and rejects text of another
    /// form.
    /// </summary>
    public static JetSemanticVersion Parse(string text) => new JetSemanticVersion(text);
    public override string ToString() => Text;
  }

  public static class AssemblyEx
  {
    public static string GetAssemblyCustomBuildProperty_SemanticVersion(this Assembly assembly)
      => assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
  }
}

namespace JetBrains.Application.Environment.Components
{
  public abstract class InitializationStrategyProvider
  {
    public abstract IInitializationStrategy InitializationStrategy(Lifetime lifetime);
  }

  /// <summary>Reports the platform ready from the main thread's queue, once it is pumped.</summary>
  public sealed class DelayedInitializationStrategy : IInitializationStrategy
  {
    private readonly ReentrancyGuard myGuard;
    public DelayedInitializationStrategy(Lifetime lifetime, ReentrancyGuard guard) { myGuard = guard; }
    public void Wait(Action ready, Lifetime lifetime) => myGuard.Queue(ready);
  }
}

namespace JetBrains.Application.License2
{
  public interface ILicensedEntity { }
  public interface ISupportsEvaluation { }
  public interface ISupportsUserLicense { }
  public interface ISupportsLicenseServer { }
  public interface ISupportsJetBrainsAccount { }
}

namespace JetBrains.Application.Environment.LicenseCheck
{
  public interface IZoneLicenseChecker { }
}

namespace JetBrains.Application.Updates
{
  public sealed class ProductDetails
  {
    private ProductDetails(string name) { Name = name; }
    public string Name { get; }
    public static readonly ProductDetails ReSharperInspectCodeConsole = new ProductDetails("InspectCode console");
  }

  /// <summary>Stand-in for the update service, a server that can't be had: it only logs that it checked.</summary>
  public static class UpdatesManager
  {
    public static void CheckForConsoleUpdates(ProductDetails product)
      => Util.Logging.Logger.Interface.Verbose("Checked for updates of {0}: no update server is configured", product.Name);
  }
}

namespace JetBrains.Application.platforms
{
  /// <summary>The runtimes this machine has.</summary>
  [ShellComponent]
  public class PlatformManager
  {
    public void Dump(TextWriter writer)
    {
      writer.WriteLine("Runtime: {0} ({1}, {2})", RuntimeInformation.FrameworkDescription, RuntimeInformation.OSDescription, RuntimeInformation.ProcessArchitecture);
      var shared = Path.GetDirectoryName(Path.GetDirectoryName(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd('/', '\\')));
      foreach (var framework in Directory.GetDirectories(shared).OrderBy(d => d))
        foreach (var version in Directory.GetDirectories(framework).OrderBy(d => d))
          writer.WriteLine("  {0} {1}", Path.GetFileName(framework), Path.GetFileName(version));
    }
  }
}
