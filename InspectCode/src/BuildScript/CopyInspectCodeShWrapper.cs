/*
 * Build step that asks for the InspectCode shell script to be copied to output, but only when the
 * InspectCode subplatform is among the assemblies on sources. Otherwise it hands back an empty
 * request array.
 */
using System;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.Application.BuildScript;
using JetBrains.Annotations;
using JetBrains.ReSharperAutomationTools.Build.Common;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript;
using JetBrains.Util.Storage;

namespace JetBrains.CommandLine.InspectCode.BuildScript
{
  public static class CopyInspectCodeShWrapper
  {
    [BuildStep]
    public static void Run(
        [NotNull] ProductHomeDirArtifact homedir,
        [NotNull] out CopyFileToOutputRequest[] copyFileToOutputRequests,
        AllAssembliesOnSources aas)
    {
      if (homedir == null) throw new ArgumentNullException("homedir");

      if (!aas.Has(InspectCodeSubplatformName.Name))
      {
        // An out parameter must be assigned on every path, so the skip case yields an empty array
        // rather than returning without a value.
        copyFileToOutputRequests = JetBrains.Util.EmptyArray.GetInstance<CopyFileToOutputRequest>();
        return;
      }

      // The source path is the product home dir plus the subplatform's relative path plus
      // InspectCode/inspectcode.sh, and the request is tagged with the same subplatform name.
      copyFileToOutputRequests = new[] {
        new CopyFileToOutputRequest(
          SimpleFileItem.CreateFromDisk(homedir.ProductHomeDir / InspectCodeSubplatformName.Name.RelativePath / @"InspectCode/inspectcode.sh"),
          InspectCodeSubplatformName.Name)
      };
    }
  }
}
