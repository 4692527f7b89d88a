/*
 * Reads the inspectcode.sh script from the product home directory and returns it as a compiled
 * file of the InspectCode subplatform, with the plugin-auxiliary package role.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Build;
using JetBrains.Util.Storage;

namespace JetBrains.CommandLine.InspectCode.BuildScript
{
  public static class CopyShWrapper
  {
    [BuildStep]
    public static void Run([NotNull] ProductHomeDirArtifact homedir, [NotNull] out CompiledSubplatformFile[] compileArtifacts)
    {
      // Checked first so a missing artifact fails with the parameter name, rather than a
      // NullReferenceException while building the path.
      if (homedir == null)
        throw new ArgumentNullException("homedir");
      // The script path is the product home dir, then the subplatform's relative path, then
      // InspectCode/inspectcode.sh.
      compileArtifacts = new[]
                             {
                               new CompiledSubplatformFile(
                                 InspectCodeSubplatformName.Name,
                                 SimpleFileItem.CreateFromDisk(
                                   homedir.ProductHomeDir / InspectCodeSubplatformName.Name.RelativePath/
                                   "InspectCode/inspectcode.sh"), PackageFileRole.PluginAuxiliary)
                             };
    }
  }
}
