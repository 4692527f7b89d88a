/*
 * Supplies product information for the command-line inspection host. The class is registered as an
 * environment component and overrides four HostProductInfoComponent properties to read from a
 * private InspectCodeProductInfo instance, while the constructor passes every dependency unchanged
 * to the base class.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Environment;
using JetBrains.DataFlow;
using JetBrains.Util;
using System.Reflection;

namespace JetBrains.CommandLine.InspectCode
{
  [EnvironmentComponent]
  public class InspectCodeHostProductInfo : HostProductInfoComponent
  {
    /// <summary>
    /// Created once per component instance and only read afterwards, so all four overrides report
    /// values from the same object.
    /// </summary>
    private readonly IProductInfo myInspectCodeProductInfo = new InspectCodeProductInfo();

    public InspectCodeHostProductInfo(Lifetime lifetime, HostInfo hostInfo, ApplicationPackages apppkgs, ILogger logger,
                                      Assembly assemblyInPackage = null)
      : base(lifetime, hostInfo, apppkgs, logger, assemblyInPackage)
    {
    }

    public override string ProductPresentableName
    {
      get { return myInspectCodeProductInfo.ProductPresentableName; }
    }

    public override string VersionMarketingString
    {
      get { return myInspectCodeProductInfo.VersionMarketingString; }
    }

    public override string ProductUrl
    {
      get { return myInspectCodeProductInfo.ProductUrl; }
    }

    public override string ProductUrlEvaluate
    {
      get { return myInspectCodeProductInfo.ProductUrlEvaluate; }
    }
  }
}
