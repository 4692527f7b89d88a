using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace InspectCode.Tests;

/// <summary>Projects as MSBuild evaluates them.</summary>
public class ProjectTests
{
  private static string Sdk(string framework, string properties = "", string items = "")
  {
    var element = framework.Contains(';') ? "TargetFrameworks" : "TargetFramework";
    return $"<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><{element}>{framework}</{element}>{properties}</PropertyGroup>{items}</Project>";
  }

  private static string References(params string[] projects)
    => $"<ItemGroup>{string.Concat(projects.Select(p => $"<ProjectReference Include=\"../{p}/{p}.csproj\" />"))}</ItemGroup>";

  private static string[] Issues(string directory, string project, params string[] options)
    => Tool.Issues(Tool.Report(Path.Combine(directory, project), ["--no-swea", .. options]));

  [Fact]
  public void ImportedPropertiesApply()
  {
    var directory = Tool.Files(("Directory.Build.props", "<Project><PropertyGroup><LangVersion>6</LangVersion><DefineConstants>$(DefineConstants);FOO</DefineConstants></PropertyGroup></Project>"),
      ("A/A.csproj", Sdk("net10.0", "<NoWarn>$(NoWarn);CS0219</NoWarn><TreatWarningsAsErrors>true</TreatWarningsAsErrors>")),
      ("A/A.cs", "public static class A\n{\n    public static int Pair() { var (x, y) = (1, 2); return x; }\n"
        + "#if FOO\n    public static void Foo() { int fooOnly; int assigned = 1; }\n#endif\n"
        + "#if NET5_0_OR_GREATER\n    public static void Net5() { int net5; }\n#endif\n}"),
      ("A/.hidden/H.cs", "class H { void M() { int hidden; } }"));
    var report = Tool.Report(Path.Combine(directory, "A/A.csproj"), "--no-swea");
    Assert.Equal(["CS8059:A.cs:3", "CS0168:A.cs:5", "CS0168:A.cs:8"], Tool.Issues(report).Distinct());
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
    Assert.Contains("CS0103:J.cs:1", Tool.Issues(XDocument.Load(report)));

    (code, output) = Tool.Run($"-o={report}", "-f=Xml", "--no-swea", "--build", project);
    Assert.Equal(0, code);
    Assert.Contains("failed; the inspection goes on", output);
    Assert.DoesNotContain("is not restored", output);
    Assert.Equal(["CS1525:J.cs:2"], Tool.Issues(XDocument.Load(report)));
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
      ("S.sln", Tool.Solution("", ("O", "O/O.csproj"), ("L", "L/L.csproj"))));
    Assert.Equal(["CS0219:Old.cs:6", "CS0103:Old.cs:8"], Issues(directory, "S.sln"));
    Assert.Equal(["CS0168:E.cs:1", "CS0219:Old.cs:6"], Issues(directory, "S.sln", "--targets-for-items=AddExtra", "--targets-for-references=AddReference"));
  }

  [Fact]
  public void ProjectsCompileAgainstWhatTheSdkGivesThem()
  {
    // W is a web project: its shared framework, the references of S, the output of X (not in the solution) and,
    // under another target than the inspected one, D's; T sees W's internals.
    const string d = """
        namespace D
        {
            public class Order { }
            public static class Only
            {
        #if NET10_0
                public static int New() => 1;
        #endif
            }
        }
        """;
    const string w = """
        var app = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(args).Build();
        D.Order order = new OrderService().Get();
        System.Console.WriteLine(order.ToString() + D.Only.New() + X.Value);
        internal class Secret { }
        """;
    var web = Sdk("net10.0", items: References("S", "X") + "<ItemGroup><InternalsVisibleTo Include=\"T\" /></ItemGroup>");
    var directory = Tool.Files(("S.sln", Tool.Solution("", ("D", "D/D.csproj"), ("S", "S/S.csproj"), ("W", "W/W.csproj"), ("T", "T/T.csproj"))),
      ("D/D.csproj", Sdk("net10.0;netstandard2.0")), ("D/D.cs", d),
      ("S/S.csproj", Sdk("net10.0", items: References("D"))), ("S/S.cs", "public class OrderService { public D.Order Get() => new D.Order(); }"),
      ("W/W.csproj", web.Replace("Microsoft.NET.Sdk", "Microsoft.NET.Sdk.Web")), ("W/W.cs", w),
      ("T/T.csproj", Sdk("net10.0", items: References("W"))), ("T/T.cs", "public static class T { public static object M() => new Secret(); }"),
      ("X/X.csproj", Sdk("net10.0")));
    var output = Path.Combine(directory, "X/bin/Debug/net10.0/X.dll");
    Directory.CreateDirectory(Path.GetDirectoryName(output));
    var x = CSharpCompilation.Create("X", [CSharpSyntaxTree.ParseText("public static class X { public const int Value = 1; }")],
      [MetadataReference.CreateFromFile(typeof(object).Assembly.Location)], new(OutputKind.DynamicallyLinkedLibrary));
    using (var stream = File.Create(output))
      Assert.True(x.Emit(stream).Success);

    var report = Path.Combine(directory, "r.xml");
    var (code, text) = Tool.Run($"-o={report}", "-f=Xml", "--no-swea", "--target-framework=netstandard2.0", Path.Combine(directory, "S.sln"));
    Assert.Equal(0, code);
    Assert.Contains("Referenced project 'X' not found in the solution, switched to output assembly.", text);
    Assert.Empty(Tool.Issues(XDocument.Load(report)));
  }

  [Fact]
  public void WarningOptionsAndSuppressionsAreTheCompilers()
  {
    // "nullable" stands for every nullable warning; a suppression under net8.0 hides nothing found under net10.0.
    const string e = """
        public static class E
        {
            public static int M(string? s)
            {
        #if NET8_0
        #pragma warning disable CS0168
        #endif
                int unused;
                return s.Length;
            }
        }
        """;
    var directory = Tool.Files(("S.sln", Tool.Solution("", ("E", "E/E.csproj"), ("F", "F/F.csproj"))),
      ("E/E.csproj", Sdk("net10.0;net8.0", "<Nullable>enable</Nullable><WarningsAsErrors>nullable</WarningsAsErrors>")), ("E/E.cs", e),
      ("F/F.csproj", Sdk("net10.0", "<Nullable>enable</Nullable><NoWarn>$(NoWarn);nullable</NoWarn>")),
      ("F/F.cs", "public static class F { public static int M(string? s) => s.Length; }"));
    var issues = Tool.Report(Path.Combine(directory, "S.sln"), "--no-swea").Descendants("Issue");
    Assert.Equal(["CS0168:WARNING", "CS8602:ERROR"], issues.Select(i => $"{(string)i.Attribute("TypeId")}:{(string)i.Attribute("Severity")}"));
  }

  [Fact]
  public void SolutionConfigurationMapsEachProject()
  {
    const string global = """
        Global
        GlobalSection(SolutionConfigurationPlatforms) = preSolution
        Debug|Any CPU = Debug|Any CPU
        Release|Any CPU = Release|Any CPU
        EndGlobalSection
        GlobalSection(ProjectConfigurationPlatforms) = postSolution
        {00000000-0000-0000-0000-000000000001}.Debug|Any CPU.ActiveCfg = Release|x86
        {00000000-0000-0000-0000-000000000001}.Release|Any CPU.ActiveCfg = Debug|Any CPU
        EndGlobalSection
        EndGlobal
        """;
    const string m = """
        public static class M
        {
            public static void A()
            {
        #if DEBUG
                int debug;
        #endif
        #if RELEASE
                int release;
        #endif
        #if x86
                int x86;
        #endif
        #if AnyCPU
                int any;
        #endif
            }
        }
        """;
    // The file that a Compile item names is missing: the project is inspected without it.
    var project = Sdk("net10.0", "<DefineConstants>$(DefineConstants);$(Platform)</DefineConstants>",
      "<ItemGroup><Compile Include=\"Deleted.cs\" /></ItemGroup>");
    var directory = Tool.Files(("S.sln", Tool.Solution(global, ("M", "M/M.csproj"))), ("M/M.csproj", project), ("M/M.cs", m));
    Assert.Equal(["CS0168:M.cs:9", "CS0168:M.cs:12"], Issues(directory, "S.sln"));
    Assert.Equal(["CS0168:M.cs:6", "CS0168:M.cs:15"], Issues(directory, "S.sln", "--properties=Configuration=Release"));
  }

  private const string Module = "Module M\n    Sub Main()\n        Dim unused As Integer\n        Dim name = \"x\"\n        Console.WriteLine($\"Hello {name}\")\n"
    + "        Console.WriteLine(&B101)\n        Call New C().M()\n    End Sub\nEnd Module\n";

  private static string VisualBasicSolution()
    => Tool.Files(("S.sln", Tool.Solution("", ("V", "V/V.vbproj"), ("C", "C/C.csproj"))),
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
    Assert.Contains("BC36716:M.vb:5", Tool.Issues(Tool.Report(Path.Combine(VisualBasicSolution(), "S.sln"), "--toolset=12.0")));
    // Toolset 14 is VB 14: interpolated strings, but no binary literals.
    var issues = Tool.Issues(Tool.Report(Path.Combine(VisualBasicSolution(), "S.sln"), "--toolset=14.0"));
    Assert.Equal(["BC36716:M.vb:6"], issues.Where(i => i.StartsWith("BC36716")));
  }
}
