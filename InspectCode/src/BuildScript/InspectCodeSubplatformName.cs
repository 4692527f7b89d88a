/*
 * Defines the InspectCode subplatform name, parsed once from a backslash-separated relative path
 * when the type initializes.
 */
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.BuildScript
{
  public static class InspectCodeSubplatformName
  {
    public static readonly SubplatformName Name = new SubplatformName(RelativePath.Parse(@"ReSharperAutomationTools\src\InspectCode"));
  }
}
