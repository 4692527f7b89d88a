// Does the build host's part for the tool's three [BuildStep] methods: calls them with a product
// home folder and prints what they return. With no folder given it lays one out in a temporary
// folder, with the launcher script where the subplatform keeps it.
using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.CommandLine.InspectCode;
using JetBrains.CommandLine.InspectCode.BuildScript;
using JetBrains.Util;

var home = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "inspectcode-product-home");
if (args.Length == 0)
{
  var scriptFolder = Path.Combine(home, InspectCodeSubplatformName.Name.RelativePath.ToString(), "InspectCode");
  Directory.CreateDirectory(scriptFolder);
  File.Copy(Path.Combine(AppContext.BaseDirectory, "inspectcode.sh"), Path.Combine(scriptFolder, "inspectcode.sh"), true);
}

var homeDir = new ProductHomeDirArtifact(FileSystemPath.Parse(home));
var subplatformPresent = Directory.Exists(Path.Combine(home, InspectCodeSubplatformName.Name.RelativePath.ToString()));
Console.WriteLine($"Product home: {home} (subplatform {InspectCodeSubplatformName.Name} {(subplatformPresent ? "present" : "absent")})");

CopyInspectCodeShWrapper.Run(homeDir, out var requests,
  new AllAssembliesOnSources(subplatformPresent ? new[] { InspectCodeSubplatformName.Name } : Array.Empty<SubplatformName>()));
Console.WriteLine($"CopyInspectCodeShWrapper: {requests.Length} request(s)");
foreach (var request in requests) Console.WriteLine("  " + request);

try
{
  CopyShWrapper.Run(homeDir, out var compiled);
  foreach (var file in compiled) Console.WriteLine("CopyShWrapper: " + file);
}
catch (IOException e)
{
  Console.WriteLine("CopyShWrapper: " + e.Message);
}

var tool = typeof(InspectCodeProgram).Assembly;
Console.WriteLine("ExemptFromZoningValidation: " + ExemptFromZoningValidation.MyZoningIsInvalid(
  new AllAssembliesOnEverything(new[] { tool, typeof(ProductHomeDirArtifact).Assembly })));
