/*
 * Describes the InspectCode product to the licensing components through fixed signature strings,
 * names and a version from the global numbers, and reports no license server, account or purchase
 * options.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.LicenseCheck;
using JetBrains.Application.License2;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Environment
{
  [EnvironmentComponent]
  public class InspectCodeLicensedEntity : ILicensedEntity, IZoneLicenseChecker
  {
    public IEnumerable<string> Signatures { get; private set; }

    public InspectCodeLicensedEntity()
    {
      // InspectCode
      Signatures = new[]
                     {
                       "Z4rsQ4Zrw1tISm6MLJNO+bTcia55EZaf",
                       // InspectCode*
                       "GxNBYd9n3bdo0GvayU3b+8jQumSo3LoI",
                     };
      // Empty lists rather than null, so callers enumerating them see zero entries; Evaluation and
      // UserLicense are never assigned here and read as null.
      LicenseServer = EmptyList<ISupportsLicenseServer>.Instance;
      JetBrainsAccount = EmptyList<ISupportsJetBrainsAccount>.Instance;
    }

    public string TechnicalName { get { return "InspectCode"; } }
    public string PresentableName { get { return "Inspect Code"; } }
    /// <summary>
    /// Built anew on each read from the two global numbers; major 10 and minor 2 give version 10.2,
    /// with no build or revision part.
    /// </summary>
    public Version EntityVersion { get { return new Version(GlobalDefines.MajorVersionNumber, GlobalDefines.MinorVersionNumber); } }
    public string EntityMarketingVersionString { get { return GlobalDefines.FullMarketingVersionString; } }
    public ISupportsEvaluation Evaluation { get; private set; }
    public ISupportsUserLicense UserLicense { get; private set; }
    public IEnumerable<ISupportsLicenseServer> LicenseServer { get; private set; }
    public IEnumerable<ISupportsJetBrainsAccount> JetBrainsAccount { get; private set; }
    /// <summary>
    /// Both getters return null on every call.
    /// </summary>
    public string PurchaseUrl { get { return null; } }
    public string ProductCode { get { return null; } }
  }
}
