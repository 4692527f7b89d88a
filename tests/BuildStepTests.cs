/*
 * Checks the build steps that ship the inspectcode.sh wrapper. The steps copy the script only when
 * the tool's subplatform is among the assemblies, pack it as an auxiliary plugin file and reject a
 * null home. The tests also cover the zoning check on the tool's assembly and a real start of the
 * shipped script.
 */
using System.Diagnostics;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.CommandLine.InspectCode;
using JetBrains.CommandLine.InspectCode.BuildScript;
using JetBrains.Util;
using Xunit;

namespace InspectCode.Tests;

public class BuildStepTests
{
  /// <summary>
  /// Writes a script holding only a shebang line under &lt;home&gt;/&lt;subplatform
  /// path&gt;/InspectCode in a new temporary folder, returns that folder as the product home, and
  /// hands back the script's full path for comparison.
  /// </summary>
  private static ProductHomeDirArtifact Home(out string script)
  {
    var home = Tool.TempDir();
    script = Path.Combine(home, InspectCodeSubplatformName.Name.RelativePath.ToString(), "InspectCode", "inspectcode.sh");
    Directory.CreateDirectory(Path.GetDirectoryName(script));
    File.WriteAllText(script, "#!/bin/sh\n");
    return new ProductHomeDirArtifact(FileSystemPath.Parse(home));
  }

  [Fact]
  public void ScriptIsCopiedOnlyWithItsSubplatform()
  {
    var home = Home(out var script);
    // When the InspectCode subplatform is listed, there is exactly one copy request, for that
    // script and tagged with that subplatform.
    CopyInspectCodeShWrapper.Run(home, out var requests, new AllAssembliesOnSources([InspectCodeSubplatformName.Name]));
    Assert.Equal(script, requests.Single().File.Location.FullPath);
    Assert.Equal(InspectCodeSubplatformName.Name, requests.Single().Subplatform);

    // An empty subplatform list gives no requests, yet a null home throws even with that empty
    // list.
    CopyInspectCodeShWrapper.Run(home, out requests, new AllAssembliesOnSources([]));
    Assert.Empty(requests);
    Assert.Throws<ArgumentNullException>(() => CopyInspectCodeShWrapper.Run(null, out _, new AllAssembliesOnSources([])));
  }

  [Fact]
  public void ScriptIsShippedAsAnAuxiliaryFile()
  {
    CopyShWrapper.Run(Home(out var script), out var files);
    Assert.Equal(script, files.Single().File.Location.FullPath);
    Assert.Equal(PackageFileRole.PluginAuxiliary, files.Single().Role);
    Assert.Throws<ArgumentNullException>(() => CopyShWrapper.Run(null, out _));
  }

  [Fact]
  public void ZoningOfTheToolIsReportedInvalid()
  {
    var tool = typeof(InspectCodeProgram).Assembly;
    // Given only the tool's own assembly, the check names the InspectCode assembly and lists the
    // zone requirement of its Environment as a marker.
    var result = ExemptFromZoningValidation.MyZoningIsInvalid(new AllAssembliesOnEverything([tool]));
    Assert.Equal("InspectCode", result.AssemblyName);
    Assert.Contains("JetBrains.CommandLine.InspectCode.Environment requires IInspectCodeEnvironmentZone", result.Markers);
  }

  [Fact]
  public void ShippedScriptStartsTheTool()
  {
    // Runs the script placed beside the test binaries through sh with --version, so this test
    // needs sh on the path.
    var start = new ProcessStartInfo("sh", [Path.Combine(AppContext.BaseDirectory, "inspectcode.sh"), "--version"]) { RedirectStandardOutput = true };
    using var process = Process.Start(start);
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    Assert.Equal(0, process.ExitCode);
    Assert.Contains("Inspect Code 1.0", output);
  }
}
