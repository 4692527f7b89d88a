/*
 * Describes the command-line inspection tool as a licensed entity with fixed values. The technical
 * name, presentable name, entity version, marketing version string and signature strings are all
 * constant. The constructor fills the signatures and sets the license-server and account sources
 * to empty lists.
 */
using JetBrains.Application;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.LicenseCheck;
using JetBrains.Application.License2;
using JetBrains.Util;
using System;
using System.Collections.Generic;

namespace JetBrains.CommandLine.InspectCode
{
  [EnvironmentComponent]
  public class InspectCodeLicensedEntity : ILicensedEntity, IZoneLicenseChecker
  {
    public InspectCodeLicensedEntity()
    {
      // Two opaque strings assigned once here; the property's private setter means nothing outside
      // this class can replace them.
      Signatures = new[] {"I3RGU/PP/vvg6b4SGFASPODN2P/m1Pay", "OK/4IC3Sw6k232MdWTsyuuev2ufRMnkN"};
      // Shared empty-list instances rather than null, so code that enumerates these sources gets
      // no items instead of a null reference.
      LicenseServer = EmptyList<ISupportsLicenseServer>.Instance;
      JetBrainsAccount = EmptyList<ISupportsJetBrainsAccount>.Instance;
    }

    public IEnumerable<string> Signatures { get; private set; }

    public string TechnicalName
    {
      get { return "InspectCode"; }
    }

    /// <summary>
    /// Presentable name of the product.
    /// </summary>
    public string PresentableName
    {
      get { return "Inspect Code"; }
    }

    public Version EntityVersion
    {
      get { return new Version(2017, 1); }
    }

    public string EntityMarketingVersionString
    {
      get { return "2017.1.1"; }
    }

    public ISupportsEvaluation Evaluation { get; private set; }
    public ISupportsUserLicense UserLicense { get; private set; }
    public IEnumerable<ISupportsLicenseServer> LicenseServer { get; private set; }
    public IEnumerable<ISupportsJetBrainsAccount> JetBrainsAccount { get; private set; }

    public string PurchaseUrl
    {
      get { return null; }
    }
  }
}
