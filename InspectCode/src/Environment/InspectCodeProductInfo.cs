/*
 * Supplies the fixed product identity that the host reads through HostProductInfoComponent: the
 * presentable name, the legal and short company names, the marketing version and the product
 * pages. Every constructor argument goes straight to the base class.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Environment;

[EnvironmentComponent]
public class InspectCodeProductInfo : HostProductInfoComponent
{
  public InspectCodeProductInfo(
    [NotNull] ILazy<HostInfo> hostInfo,
    [NotNull] ILazy<ApplicationPackages> apppkgs,
    [NotNull] ILogger logger,
    [CanBeNull] System.Reflection.Assembly assemblyInPackage = null) : base(hostInfo, apppkgs, logger,
    assemblyInPackage)
  {
  }

  public override string ProductPresentableName => "Inspect Code";

  public override string CompanyNameLegal => "Example Software, Inc";

  public override string CompanyName => "Example Software";

  /// <summary>
  /// The version text is read from GlobalDefines at run time, not from a literal in this class.
  /// </summary>
  public override string VersionMarketingString => GlobalDefines.FullMarketingVersionString;

  public override string ProductUrl => "http://www.vendor.example/resharper/features/command-line.html";

  /// <summary>
  /// This override returns null where the other URL properties return a link.
  /// </summary>
  public override string ProductTwitterUrl => null;

  public override string ProductUrlEvaluate => "http://www.vendor.example/resharper/features/command-line.html";
}
