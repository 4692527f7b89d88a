/*
 * Checks the ways a run ends before any inspection: version and help return 0, while a missing
 * solution, two solutions or conflicting build flags return 1 with a message. The last test runs
 * the x86-aliased entry point on the sample.
 */
using Xunit;

namespace InspectCode.Tests;

public class StartTests
{
  [Fact]
  public void VersionAndHelpEndTheRun()
  {
    var (code, output) = Tool.Run("--version");
    Assert.Equal(0, code);
    Assert.Contains("Inspect Code 1.0", output);

    (code, output) = Tool.Run("--help");
    Assert.Equal(0, code);
    Assert.Contains("Usage: InspectCode [options]", output);
    Assert.Contains("--output (-o)", output);
    Assert.Contains("Write inspections report to specified file", output);
    Assert.Contains("Example:", output);
  }

  [Fact]
  public void CommandLineErrorsStopBeforeTheSolutionOpens()
  {
    var (code, output) = Tool.Run();
    Assert.Equal(1, code);
    Assert.Contains("Solution file is not specified", output);
    Assert.Contains("Usage:", output);
    // A missing solution prints the usage and a pointer to help as well as the error.
    Assert.Contains("Show help:", output);

    (code, output) = Tool.Run("A.sln", "B.sln");
    Assert.Equal(1, code);
    Assert.Contains("Specify only one solution file", output);

    (code, output) = Tool.Run("--build", "--no-build", "S.sln");
    Assert.Equal(1, code);
    Assert.Contains("Specify either '--build' or '--no-build'", output);
  }

  [Fact]
  public void X86LauncherInspectsTheSample()
  {
    var file = Path.Combine(Tool.TempDir(), "r.xml");
    // Takes the same options as Tool.Run but goes through the entry point in the assembly bound to
    // the x86 alias.
    var (code, output) = Tool.RunX86($"-o={file}", "-f=Xml", Tool.Sample);
    Assert.True(code == 0, output);
    Assert.Contains("Inspection report was written to", output);
    Assert.Contains("CS0168", File.ReadAllText(file));
  }
}
