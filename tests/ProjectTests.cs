using Xunit;

namespace InspectCode.Tests;

/// <summary>Projects as MSBuild evaluates them.</summary>
public class ProjectTests
{
  private static string Sdk(string framework, string properties = "", string items = "")
    => $"<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>{framework}</TargetFramework>{properties}</PropertyGroup>{items}</Project>";

  private static string[] Issues(string directory, string project, params string[] options)
    => Tool.Issues(Tool.Report(Path.Combine(directory, project), ["--no-swea", .. options]));

  [Fact]
  public void ImportedPropertiesApply()
  {
    var directory = Tool.Files(("Directory.Build.props", "<Project><PropertyGroup><LangVersion>6</LangVersion><DefineConstants>$(DefineConstants);FOO</DefineConstants></PropertyGroup></Project>"),
      ("A/A.csproj", Sdk("net10.0")),
      ("A/A.cs", "public static class A\n{\n    public static int Pair() { var (x, y) = (1, 2); return x; }\n#if FOO\n    public static void Foo() { int fooOnly; }\n#endif\n}"),
      ("A/.hidden/H.cs", "class H { void M() { int hidden; } }"));
    Assert.Equal(["CS8059:A.cs:3", "CS0168:A.cs:5"], Issues(directory, "A/A.csproj").Distinct());
  }

  [Fact]
  public void CompilerSettingsComeFromTheProject()
  {
    var directory = Tool.Files(("B/B.csproj", Sdk("net8.0", "<Nullable>enable</Nullable><NoWarn>$(NoWarn);CS0219</NoWarn><TreatWarningsAsErrors>true</TreatWarningsAsErrors>")),
      ("B/B.cs", "public class B\n{\n    public string Name { get; set; } = null;\n    public void M()\n    {\n        int assigned = 1;\n#if NET5_0_OR_GREATER\n        int net5;\n#endif\n    }\n}"));
    var report = Tool.Report(Path.Combine(directory, "B/B.csproj"), "--no-swea");
    Assert.Equal(["CS8625:B.cs:3", "CS0168:B.cs:8"], Tool.Issues(report));
    Assert.All(report.Descendants("Issue"), i => Assert.Equal("ERROR", (string)i.Attribute("Severity")));
  }

  [Fact]
  public void LanguageVersionFollowsTheTarget()
  {
    const string code = "public static class E { extension(string s) { public int Twice => s.Length * 2; } }";
    var directory = Tool.Files(("Old/Old.csproj", Sdk("net8.0")), ("Old/E.cs", code), ("New/New.csproj", Sdk("net10.0")), ("New/E.cs", code));
    Assert.Contains("CS9202:E.cs:1", Issues(directory, "Old/Old.csproj"));
    Assert.Empty(Issues(directory, "New/New.csproj"));
  }

  [Fact]
  public void PackagesAreResolvedOnceRestored()
  {
    // The project builds with an error of its own, after its restore.
    var directory = Tool.Files(("J/J.csproj", Sdk("net10.0", items: "<ItemGroup><PackageReference Include=\"Newtonsoft.Json\" Version=\"13.0.3\" /></ItemGroup>")),
      ("J/J.cs", "public static class J { public static string Write(object o) => Newtonsoft.Json.JsonConvert.SerializeObject(o); }\nclass Bad { int x = ; }"));
    var (report, project) = (Path.Combine(directory, "r.xml"), Path.Combine(directory, "J/J.csproj"));
    var (code, output) = Tool.Run($"-o={report}", "-f=Xml", "--no-swea", project);
    Assert.Equal(0, code);
    Assert.Contains("Project 'J' is not restored", output);
    Assert.Contains("CS0103:J.cs:1", Tool.Issues(System.Xml.Linq.XDocument.Load(report)));

    (code, output) = Tool.Run($"-o={report}", "-f=Xml", "--no-swea", "--build", project);
    Assert.Equal(0, code);
    Assert.Contains("failed; the inspection goes on", output);
    Assert.DoesNotContain("is not restored", output);
    Assert.Equal(["CS1525:J.cs:2"], Tool.Issues(System.Xml.Linq.XDocument.Load(report)));
  }

  [Fact]
  public void OldStyleProjectsAndTargetsOnTheInstance()
  {
    var directory = Tool.Files(("O/O.csproj", """
        <Project ToolsVersion="14.0" xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
          <PropertyGroup>
            <Configuration Condition=" '$(Configuration)' == '' ">Debug</Configuration>
            <Platform Condition=" '$(Platform)' == '' ">AnyCPU</Platform>
            <TargetFrameworkVersion>v4.7.2</TargetFrameworkVersion>
          </PropertyGroup>
          <PropertyGroup Condition="'$(Configuration)|$(Platform)' == 'Debug|AnyCPU'"><DefineConstants>DEBUG;TRACE</DefineConstants></PropertyGroup>
          <ItemGroup><Compile Include="Old.cs" /></ItemGroup>
          <Import Project="$(MSBuildToolsPath)\Microsoft.CSharp.targets" />
          <Target Name="AddExtra"><ItemGroup><Compile Include="Extra/*.cs" /></ItemGroup></Target>
          <Target Name="AddReference"><ItemGroup><ProjectReference Include="../L/L.csproj" /></ItemGroup></Target>
        </Project>
        """),
      ("O/Old.cs", "public class Old\n{\n    public int M()\n    {\n#if DEBUG\n        int debugOnly = 1;\n#endif\n        return L.Value;\n    }\n}"),
      ("O/Extra/E.cs", "public static class Extra { public static void M() { int extra; } }"),
      ("L/L.csproj", Sdk("net8.0")), ("L/L.cs", "public static class L { public const int Value = 1; }"),
      ("S.sln", "Project(\"{}\") = \"O\", \"O/O.csproj\", \"{1}\"\nProject(\"{}\") = \"L\", \"L/L.csproj\", \"{2}\"\n"));
    Assert.Equal(["CS0219:Old.cs:6", "CS0103:Old.cs:8"], Issues(directory, "S.sln"));
    Assert.Equal(["CS0168:E.cs:1", "CS0219:Old.cs:6"], Issues(directory, "S.sln", "--targets-for-items=AddExtra", "--targets-for-references=AddReference"));
  }

  private const string Module = "Module M\n    Sub Main()\n        Dim unused As Integer\n        Dim name = \"x\"\n        Console.WriteLine($\"Hello {name}\")\n        Call New C().M()\n    End Sub\nEnd Module\n";

  private static string VisualBasicSolution()
    => Tool.Files(("S.sln", "Project(\"{}\") = \"V\", \"V/V.vbproj\", \"{1}\"\nProject(\"{}\") = \"C\", \"C/C.csproj\", \"{2}\"\n"),
      ("V/V.vbproj", Sdk("net8.0", "<OutputType>Exe</OutputType>", "<ItemGroup><ProjectReference Include=\"../C/C.csproj\" /></ItemGroup>")), ("V/M.vb", Module),
      ("C/C.csproj", Sdk("net8.0")), ("C/C.cs", "public class C { public void M() { int unused; } }"));

  [Fact]
  public void VisualBasicProjectsAreInspected()
  {
    // C is used from VB only, so it is not reported as unused.
    Assert.Equal(["CS0168:C.cs:1", "BC42024:M.vb:3"], Tool.Issues(Tool.Report(Path.Combine(VisualBasicSolution(), "S.sln"))));
  }

  [Fact]
  public void ToolsetSetsTheVisualBasicLevel()
  {
    var solution = Path.Combine(VisualBasicSolution(), "S.sln");
    Assert.DoesNotContain("BC36716:M.vb:5", Tool.Issues(Tool.Report(solution)));
    Assert.Contains("BC36716:M.vb:5", Tool.Issues(Tool.Report(solution, "--toolset=12.0")));
  }
}
