/*
 * Runs the tool in-process on the sample solution and checks the reports it writes: SARIF is read
 * back with Newtonsoft.Json into a SarifLog, XML through XDocument, and HTML and text by
 * substring. Each test gets a fresh folder from Tool.TempDir and passes the output path with -o.
 * Most tests assert the exit code before reading any file and use the captured console as the
 * failure message.
 */
using Microsoft.CodeAnalysis.Sarif;
using Newtonsoft.Json;
using Xunit;

namespace InspectCode.Tests;

public class ReportTests
{
  private static SarifLog ReadSarif(string file) => JsonConvert.DeserializeObject<SarifLog>(File.ReadAllText(file));

  [Fact]
  public void DefaultReportIsSarif()
  {
    var file = Path.Combine(Tool.TempDir(), "report.sarif");
    var (code, output) = Tool.Run($"-o={file}", Tool.Sample);
    Assert.True(code == 0, output);
    var log = ReadSarif(file);
    Assert.Equal(SarifVersion.Current, log.Version);
    var results = log.Runs.Single().Results;
    Assert.Equal(["CS0219:12", "CS0162:15", "CS0168:7", "UnusedMember.Global:11", "UnusedMember.Global:16", "CS0168:16"],
      results.Select(r => $"{r.RuleId}:{r.Locations[0].PhysicalLocation.Region.StartLine}"));
    Assert.Equal(FailureLevel.Warning, results[0].Level);
    // The artifact URI is expected to use forward slashes.
    Assert.EndsWith("App/Program.cs", results[0].Locations[0].PhysicalLocation.ArtifactLocation.Uri.OriginalString);
    Assert.Contains(log.Runs[0].Tool.Driver.Rules, r => r.Id == "CS0168");
  }

  [Fact]
  public void SeveralFormatsWriteOneFileEach()
  {
    var directory = Tool.TempDir();
    // Four formats are given as a repeated long option, a comma list and the short -f. Each file
    // takes the base name of -o with its format's extension, and Qodana's extension is
    // .sarif.json.
    var (code, output) = Tool.Run($"-o={Path.Combine(directory, "out.xml")}", "--format=Xml", "--format=Html,Text", "-f=Qodana", Tool.Sample);
    Assert.True(code == 0, output);
    Assert.Equal(6, System.Xml.Linq.XDocument.Load(Path.Combine(directory, "out.xml")).Descendants("Issue").Count());
    Assert.Contains("<td>CS0168</td>", File.ReadAllText(Path.Combine(directory, "out.html")));
    Assert.Contains("Calc.cs:7 WARNING CS0168", File.ReadAllText(Path.Combine(directory, "out.txt")));
    var qodana = ReadSarif(Path.Combine(directory, "out.sarif.json")).Runs.Single();
    Assert.Equal(6, qodana.Results.Count);
    Assert.All(qodana.Results, r => Assert.True(r.PartialFingerprints.ContainsKey("equalIndicator/v1")));

    // Without an extension the path is a folder of report files.
    Assert.Equal(0, Tool.Run($"-o={Path.Combine(directory, "all")}", "-f=Sarif;Text", Tool.Sample).Code);
    // Semicolons also separate formats, and files inside the folder are named report plus the
    // format's extension.
    Assert.True(File.Exists(Path.Combine(directory, "all", "report.sarif")));
    Assert.True(File.Exists(Path.Combine(directory, "all", "report.txt")));
  }

  [Fact]
  public void AbsolutePathsOnRequest()
  {
    var relative = Tool.Report(Tool.Sample).Descendants("Issue").First().Attribute("File").Value;
    var absolute = Tool.Report(Tool.Sample, "--absolute-paths").Descendants("Issue").First().Attribute("File").Value;
    Assert.False(Path.IsPathRooted(relative));
    // Relative paths in the report resolve against the process's current directory.
    Assert.Equal(Path.GetFullPath(relative, Environment.CurrentDirectory), absolute);

    var file = Path.Combine(Tool.TempDir(), "r.sarif");
    Tool.Run($"-o={file}", "-a", Tool.Sample);
    Assert.True(ReadSarif(file).Runs[0].Results[0].Locations[0].PhysicalLocation.ArtifactLocation.Uri.IsAbsoluteUri);
  }

  [Fact]
  public void UnwritableOutputStopsTheRun()
  {
    var (code, output) = Tool.Run($"-o={Path.Combine(Tool.TempDir(), "missing", "r.xml")}", "--verbosity=VERBOSE", Tool.Sample);
    Assert.Equal(1, code);
    Assert.Contains("Can't write to the output file", output);
    // The run is verbose, so the absence of the solution-opening message shows the output path is
    // checked before the solution is opened.
    Assert.DoesNotContain("Opening solution", output);
  }

  [Fact]
  public void IssueTypesDump()
  {
    var file = Path.Combine(Tool.TempDir(), "types.sarif");
    Assert.Equal(0, Tool.Run("--dumpIssuesTypes", $"-o={file}").Code);
    var run = ReadSarif(file).Runs.Single();
    Assert.Empty(run.Results);
    Assert.Contains(run.Tool.Driver.Rules, r => r.Id == "UnusedType.Global");

    var (code, output) = Tool.Run("--dumpIssuesTypes");
    Assert.Equal(1, code);
    Assert.Contains("Output file should be specified for issues types dumping", output);

    (code, output) = Tool.Run("--dumpIssuesTypes", $"-o={file}", Tool.Sample);
    Assert.Equal(1, code);
    Assert.Contains("Solution file should not be specified for issues types dumping", output);
  }
}
