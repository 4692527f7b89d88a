/*
 * Holds the InspectCode product's fixed strings: short host name, display name, one-line
 * description, and the web addresses for product information and evaluation.
 */
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScriptGen;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.BuildScript
{
  public static class InspectCodeConstants
  {
    public const string ProductHostShortName = "InspectCode";
    public const string ProductName = "Inspect Code";
    public const string ProductDetails = "Standalone tool that executes ReSharper inspections outside of Visual Studio";
    public const string ProductUrl = "http://www.vendor.example/tools/command-line.html";
    /// <summary>
    /// The evaluation address holds the same value as ProductUrl.
    /// </summary>
    public const string ProductUrlEvaluate = "http://www.vendor.example/tools/command-line.html";
  }
}
