using Xunit;

namespace InspectCode.Tests;

public class StartTests
{
  public static TheoryData<bool> Launchers => new() { false, true };

  private static (int Code, string Output) Run(bool x86, params string[] args) => x86 ? Tool.RunX86(args) : Tool.Run(args);

  [Theory, MemberData(nameof(Launchers))]
  public void VersionAndHelpEndTheRun(bool x86)
  {
    var (code, output) = Run(x86, "--version");
    Assert.Equal(0, code);
    Assert.Contains("Inspect Code 1.0", output);

    (code, output) = Run(x86, "--help");
    Assert.Equal(0, code);
    Assert.Contains("Usage: InspectCode [options]", output);
    Assert.Contains("--output (-o)", output);
    Assert.Contains("Write inspections report to specified file", output);
    Assert.Contains("Example:", output);
  }

  [Theory, MemberData(nameof(Launchers))]
  public void CommandLineErrorsStopBeforeTheSolutionOpens(bool x86)
  {
    var (code, output) = Run(x86);
    Assert.NotEqual(0, code);
    Assert.Contains("Solution file is not specified", output);
    Assert.Contains("Usage:", output);
    Assert.Contains("Show help:", output);

    (code, output) = Run(x86, "A.sln", "B.sln");
    Assert.NotEqual(0, code);
    Assert.Contains("Specify only one solution file", output);

    (code, output) = Run(x86, "--build", "--no-build", "S.sln");
    Assert.NotEqual(0, code);
    Assert.Contains("Specify either '--build' or '--no-build'", output);
  }

  [Theory, MemberData(nameof(Launchers))]
  public void MissingSolutionIsACriticalError(bool x86)
  {
    var (code, output) = Run(x86, "-o=r.sarif", "Missing.sln");
    Assert.Equal(1, code);
    Assert.Contains("Unable to find target solution file in path", output);
  }

  [Theory, MemberData(nameof(Launchers))]
  public void InspectsTheSample(bool x86)
  {
    var file = Path.Combine(Tool.TempDir(), "r.xml");
    var (code, output) = Run(x86, $"-o={file}", "-f=Xml", Tool.Sample);
    Assert.True(code == 0, output);
    Assert.Contains("Inspection report was written to", output);
    Assert.Contains("CS0168", File.ReadAllText(file));
  }
}
