/*
 * Runs the inspection tool on its sample solution and on small projects written to temporary
 * folders, then compares the reported issues with expected lists, each issue as "type
 * id:file:line" in report order. Most checks slice the shared Expected list, so a change to the
 * sample's findings or their order moves several tests at once. Some tests instead read the exit
 * code and console text of a run, for runs that end with nothing inspected or that hit projects
 * which fail to load.
 */
using Xunit;

namespace InspectCode.Tests;

public class AnalysisTests
{
  // Lib targets net8.0 and netstandard2.0: the last two lie under #if NETSTANDARD2_0.
  private static readonly string[] Expected = ["CS0219:Program.cs:12", "CS0162:Program.cs:15", "CS0168:Calc.cs:7", "UnusedMember.Global:Calc.cs:11",
    "UnusedMember.Global:Calc.cs:16", "CS0168:Calc.cs:16"];
  /// <summary>
  /// The four Calc.cs findings of Expected, without its two Program.cs entries, which is what a run
  /// limited to the Lib project should report.
  /// </summary>
  private static readonly string[] Lib = ["CS0168:Calc.cs:7", "UnusedMember.Global:Calc.cs:11", "UnusedMember.Global:Calc.cs:16", "CS0168:Calc.cs:16"];

  [Fact]
  public void ReportsTheExpectedIssues()
  {
    // In the second check, Take(3) keeps CS0219, CS0162 and CS0168 at Calc.cs:7, and appending
    // CS0168 at Calc.cs:16 skips both UnusedMember.Global entries.
    Assert.Equal(Expected, Tool.Issues(Tool.Report(Tool.Sample)));
    // Without solution-wide analysis there are no global warnings.
    Assert.Equal(Expected.Take(3).Append("CS0168:Calc.cs:16"), Tool.Issues(Tool.Report(Tool.Sample, "--no-swea")));
  }

  [Fact]
  public void PropertiesAndTargetFrameworkReachTheCompilation()
  {
    // Under Configuration=Release the CS0219 finding at Program.cs:12 is absent, which shows that
    // the property reached the compilation; --jobs=2 is passed in the same run.
    Assert.DoesNotContain("CS0219:Program.cs:12", Tool.Issues(Tool.Report(Tool.Sample, "--properties=Configuration=Release", "--jobs=2")));
    Assert.Equal(Expected.Take(4), Tool.Issues(Tool.Report(Tool.Sample, "--target-framework=net8.0")));
  }

  [Fact]
  public void ProjectsArePickedByNameAndWildcard()
  {
    Assert.Equal(Lib, Tool.Issues(Tool.Report(Tool.Sample, "--project=Lib")));
    // "*b" matches Lib and App is named exactly, and together they give the full list, so repeated
    // --project options add up.
    Assert.Equal(Expected, Tool.Issues(Tool.Report(Tool.Sample, "--project=*b", "--project=App")));

    // A wildcard matches the whole name as written: neither i* nor L.b* picks Lib.
    var (code, output) = Tool.Run("-o=" + Path.Combine(Tool.TempDir(), "r.xml"), "--project=Nope", "--project=i*", "--project=L.b*", Tool.Sample);
    // When every --project option misses, the run ends with code 3, names the unknown project and
    // reports that nothing was left to inspect.
    Assert.Equal(3, code);
    Assert.Contains("Can't find project by name Nope", output);
    Assert.Contains("No items were found to inspect.", output);
  }

  [Fact]
  public void FileWildcardsPickFiles()
  {
    Assert.Equal(Lib, Tool.Issues(Tool.Report(Tool.Sample, "--exclude=App/**")));
    // A bare file name keeps only Program.cs, whose two findings are the first two entries of
    // Expected.
    Assert.Equal(Expected.Take(2), Tool.Issues(Tool.Report(Tool.Sample, "--include=Program.cs")));

    var (code, output) = Tool.Run("-o=" + Path.Combine(Tool.TempDir(), "r.xml"), "--include=None.cs", Tool.Sample);
    // A file filter that matches nothing also ends with code 3, but with a message of its own.
    Assert.Equal(3, code);
    Assert.Contains("No files to inspect were found.", output);
  }

  [Fact]
  public void MinimumSeverity()
  {
    // No sample finding reaches ERROR, so a minimum severity of ERROR leaves the report empty.
    Assert.Empty(Tool.Issues(Tool.Report(Tool.Sample, "--severity=ERROR")));
  }

  [Fact]
  public void SuppressedAndUsedDeclarationsAreNotReported()
  {
    var directory = Tool.Files(("P/P.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup></Project>"),
      ("P/A.cs", """
        public interface IShape { int Area(); }
        public class Square : IShape
        {
            public int Area() { return Side * Side; }
            public int Side { get; set; }
            public override string ToString() => "square";
        }
        public static class Use
        {
            public static int Run(IShape shape)
            {
        #pragma warning disable CS0168
                int ignored;
        #pragma warning restore CS0168
                return shape.Area() + new Square().Side;
            }
        }
        """));
    Assert.Equal(["UnusedType.Global:A.cs:8", "UnusedMember.Global:A.cs:10"], Tool.Issues(Tool.Report(Path.Combine(directory, "P", "P.csproj"))));

    // A suppression hides only its own id where another finding shares the span; generated files are not inspected.
    directory = Tool.Files(("P/P.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup></Project>"),
      ("P/B.cs", "public class Base { public int x; }\npublic class Derived : Base\n{\n#pragma warning disable CS0169\n    private int x;\n#pragma warning restore CS0169\n}"),
      ("P/C.g.cs", "class C { void M() { int generated; } }"));
    // The field x at B.cs:5 hides Base.x and is also never used, so only the hiding warning stays.
    Assert.Equal(["CS0108:B.cs:5"], Tool.Issues(Tool.Report(Path.Combine(directory, "P", "P.csproj"), "--no-swea")));
  }

  [Fact]
  public void ProjectLoadErrorsAreReported()
  {
    // The solution lists Broken at B/B.csproj, which is never written, and A also references C,
    // which is neither written nor in the solution.
    var directory = Tool.Files(("S.sln", Tool.Solution("", ("A", "A/A.csproj"), ("Broken", "B/B.csproj"))),
      ("A/A.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><ItemGroup><ProjectReference Include=\"../B/B.csproj\" /><ProjectReference Include=\"../C/C.csproj\" /></ItemGroup></Project>"),
      ("A/K.cs", "internal class K { }"));
    var (code, output) = Tool.Run($"-o={Path.Combine(directory, "r.xml")}", Path.Combine(directory, "S.sln"));
    // Load errors do not fail the run: the code stays 0 while all three messages are printed.
    Assert.Equal(0, code);
    Assert.Contains("Project 'Broken' can't be loaded", output);
    Assert.Contains("Referenced project 'Broken' wasn't loaded", output);
    Assert.Contains("Referenced project 'C' not found in the solution", output);
  }
}
