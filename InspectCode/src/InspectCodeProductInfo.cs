/*
 * Supplies the fixed identity that the command-line host reads through ICommandLineProductInfo:
 * names, company strings, version, links, icon and dates. Every member is virtual, so a derived
 * product info can override single values.
 */
using JetBrains.Application.BuildScript;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Environment;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode
{
  public class InspectCodeProductInfo : ICommandLineProductInfo
  {
    public virtual string ProductTechnicalName => "InspectCode";
    public virtual string ProductPresentableName => "Inspect Code";

    public virtual string CompanyNameLegal => "Example Software, Inc";
    public virtual string CompanyName => "Example Software";

    /// <summary>
    /// Parsed on every read from the semantic-version build property of the assembly that declares
    /// the runtime type, so a subclass in another assembly reports that assembly's version.
    /// </summary>
    public virtual JetSemanticVersion Version
      => JetSemanticVersion.Parse(GetType().Assembly.GetAssemblyCustomBuildProperty_SemanticVersion());

    public virtual string VersionMarketingString => GlobalDefines.FullMarketingVersionString;

    public virtual string ProductUrl => "http://www.products.example/code-inspection/command-line.html";
    public virtual string ProductTwitterUrl => null;
    public virtual string ProductUrlEvaluate => "http://www.products.example/code-inspection/command-line.html";

    public virtual System.Drawing.Icon ProductIcon => null;

    /// <summary>
    /// Returns the current clock time on each read, not a stamped build time.
    /// </summary>
    public virtual System.DateTime BuildDate => System.DateTime.Now;
    public virtual System.DateTime SubscriptionCheckDate => UltimateLicensingConstants.ProductBuiltDateUsedForSubscriptionCheck;
  }
}
