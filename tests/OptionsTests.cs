/*
 * Runs the tool with different command-line options and checks exit codes, console output and
 * report contents. The tests cover rejected options and values, saving options to a file and
 * replaying them, verbosity and debug dumps, the cache folder, settings checks, the toolset's
 * effect on the language level, and the ranking of settings profiles and layers. Exit code 1 marks
 * every rejected option or setting and a missing solution, and 0 marks a run that completed.
 */
using System.Xml.Linq;
using Xunit;

namespace InspectCode.Tests;

public class OptionsTests
{
  [Fact]
  public void BadOptionsAreCommandLineErrors()
  {
    var (code, output) = Tool.Run("--bogus", Tool.Sample);
    // An unknown option and an invalid enum value both end with code 1 before any inspection.
    Assert.Equal(1, code);
    Assert.Contains("Unknown option '--bogus'", output);

    (code, output) = Tool.Run("--format=Foo", Tool.Sample);
    Assert.Equal(1, code);
    Assert.Contains("Invalid value 'Foo'", output);
  }

  [Fact]
  public void ConfigCreateSavesOptionsThatConfigReadsBack()
  {
    var directory = Tool.TempDir();
    var config = Path.Combine(directory, "options.xml");
    var report = Path.Combine(directory, "report.txt");
    // Saving needs no solution.
    Assert.Equal(0, Tool.Run($"--config-create={config}").Code);
    Assert.True(File.Exists(config));

    // With --config-create the other options are only saved, so the report file is never written,
    // and the saved root's MinSeverity element holds ERROR.
    var (code, output) = Tool.Run($"--config-create={config}", $"-o={report}", "--format=text", "--severity=ERROR", Tool.Sample);
    Assert.Equal(0, code);
    Assert.False(File.Exists(report));
    Assert.Equal("ERROR", (string)XDocument.Load(config).Root.Element("MinSeverity"));

    (code, output) = Tool.Run($"--config={config}");
    // --config alone replays the saved output path, text format, severity and solution, so the
    // report now appears, and at ERROR minimum it reads "0 issues"; the output is the failure
    // message if the code is not 0.
    Assert.True(code == 0, output);
    Assert.Contains("0 issues", File.ReadAllText(report));
  }

  [Fact]
  public void VerbosityDebugAndUpdateCheck()
  {
    var report = Path.Combine(Tool.TempDir(), "r.xml");
    // At the default verbosity the update check leaves no line in the output; only VERBOSE shows
    // it, and --no-check-for-updates removes it even then.
    var (_, output) = Tool.Run($"-o={report}", Tool.Sample);
    Assert.DoesNotContain("Checked for updates", output);

    (_, output) = Tool.Run($"-o={report}", "--verbosity=VERBOSE", Tool.Sample);
    Assert.Contains("Checked for updates", output);
    Assert.Contains("Opening solution", output);

    (_, output) = Tool.Run($"-o={report}", "--verbosity=VERBOSE", "--no-check-for-updates", Tool.Sample);
    Assert.DoesNotContain("Checked for updates", output);

    (_, output) = Tool.Run($"-o={report}", "--verbosity=ERROR", "--debug", Tool.Sample);
    // --debug prints all its dumps even at ERROR verbosity, including the options serialized as
    // XML.
    foreach (var dump in new[] { "Dump platforms", "Dump SDK manager", "Running with options", "<InspectCodeOptions", "Dump solution", "Project App", "Dump psi modules", "Evaluated project Lib" })
      Assert.Contains(dump, output);
  }

  [Fact]
  public void CachesAreKeptInCachesHome()
  {
    var caches = Tool.TempDir();
    var (code, output) = Tool.Run($"-o={Path.Combine(caches, "r.xml")}", $"--caches-home={caches}", "--verbosity=VERBOSE", Tool.Sample);
    Assert.Equal(0, code);
    Assert.Contains($"Custom location will be used to store solution caches. Path: {caches}", output);
    // Exactly one files.idx must lie anywhere below the caches folder, and it names Calc.cs, so
    // the sample's files were indexed there.
    var index = Directory.GetFiles(caches, "files.idx", SearchOption.AllDirectories).Single();
    Assert.Contains("Calc.cs", File.ReadAllText(index));
  }

  [Fact]
  public void SettingsAreChecked()
  {
    var report = "-o=" + Path.Combine(Tool.TempDir(), "r.xml");
    // Each option set must fail with code 1 and its message; "--properties==x" has nothing before
    // the '=', so the property name is empty.
    var checks = new[]
    {
      (new[] { "--properties==x" }, "Empty property name for value x"),
      (new[] { "--target-framework=foo" }, "Unknown target framework: foo"),
      (new[] { "--settings=missing.DotSettings" }, "Unable to find custom settings profile in path"),
      (new[] { "--daemon=VISIBLE_DOCUMENT" }, "DaemonProcessKind `VISIBLE_DOCUMENT` is allowed only with disabled solution-wide analysis"),
    };
    foreach (var (options, message) in checks)
    {
      // The report option goes first and the solution last, with the checked options between them.
      var (code, output) = Tool.Run([report, .. options, Tool.Sample]);
      Assert.Equal(1, code);
      Assert.Contains(message, output);
    }

    // The same daemon kind is accepted once --no-swea turns solution-wide analysis off.
    Assert.Equal(0, Tool.Run(report, "--daemon=VISIBLE_DOCUMENT", "--no-swea", Tool.Sample).Code);

    var (missingCode, missingOutput) = Tool.Run(report, "Missing.sln");
    Assert.Equal(1, missingCode);
    Assert.Contains("Unable to find target solution file in path", missingOutput);
  }

  [Fact]
  public void ToolsetSetsTheLanguageLevel()
  {
    var directory = Tool.Files(("T/T.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>"),
      ("T/A.cs", "public static class A { public static (int, int) Pair() => (1, 2); }"));
    var project = Path.Combine(directory, "T", "T.csproj");
    // At net10.0's default language the tuple-returning Pair compiles with no issue.
    Assert.Empty(Tool.Issues(Tool.Report(project, "--no-swea")));

    var (_, output) = Tool.Run($"-o={Path.Combine(directory, "r.xml")}", "-f=Xml", "--no-swea", "--toolset=14.0", project);
    Assert.Contains("Specified toolset version 14.0 is not found", output);
    // The toolset is reported as not found, yet its number still lowers the language level: CS8059
    // marks the tuple as a feature of a later C# version.
    Assert.Contains("CS8059", File.ReadAllText(Path.Combine(directory, "r.xml")));
  }

  [Fact]
  public void ProfilesAndLayers()
  {
    var profile = Path.Combine(Tool.TempDir(), "p.DotSettings");
    // The profile raises CS0168 and UnusedMember.Global to ERROR, hides CS0162 and sets
    // AnalysisEnabled to NONE.
    File.WriteAllText(profile, """
      <wpf:ResourceDictionary xml:space="preserve" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" xmlns:s="clr-namespace:System;assembly=mscorlib" xmlns:wpf="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
        <s:String x:Key="/Default/CodeInspection/Highlighting/InspectionSeverities/=CS0168/@EntryIndexedValue">ERROR</s:String>
        <s:String x:Key="/Default/CodeInspection/Highlighting/InspectionSeverities/=CS0162/@EntryIndexedValue">DO_NOT_SHOW</s:String>
        <s:String x:Key="/Default/CodeInspection/Highlighting/AnalysisEnabled/@EntryValue">NONE</s:String>
        <s:String x:Key="/Default/CodeInspection/Highlighting/InspectionSeverities/=UnusedMember_002EGlobal/@EntryIndexedValue">ERROR</s:String>
      </wpf:ResourceDictionary>
      """);
    var report = Tool.Report(Tool.Sample, $"--settings={profile}");
    // CS0162 is hidden, and with AnalysisEnabled at NONE no UnusedMember.Global entry is reported;
    // the last issue, CS0168 at Calc.cs:16, carries ERROR.
    Assert.Equal(["CS0219:Program.cs:12", "CS0168:Calc.cs:7", "CS0168:Calc.cs:16"], Tool.Issues(report));
    Assert.Equal("ERROR", (string)report.Descendants("Issue").Last().Attribute("Severity"));

    var second = Path.Combine(Tool.TempDir(), "second.DotSettings");
    // The second profile swaps the CS0168 ERROR entry for CS0219 DO_NOT_SHOW and keeps the rest.
    File.WriteAllText(second, File.ReadAllText(profile).Replace("CS0168/@EntryIndexedValue\">ERROR", "CS0219/@EntryIndexedValue\">DO_NOT_SHOW"));
    // With both files applied, CS0219 disappears as well, while CS0162 stays hidden through the
    // first file.
    Assert.Equal(["CS0168:Calc.cs:7", "CS0168:Calc.cs:16"], Tool.Issues(Tool.Report(Tool.Sample, $"--settings={profile}", $"--profile={second}")));

    // The command line outranks the profile, whose escaped key is read; a disabled layer counts for nothing.
    var unused = Tool.Report(Tool.Sample, $"--settings={profile}", "--swea").Descendants("Issue")
      .First(i => (string)i.Attribute("TypeId") == "UnusedMember.Global");
    Assert.Equal("ERROR", (string)unused.Attribute("Severity"));
    // With the "Inspect Code" layer disabled, the profile given by --profile has no effect and all
    // six sample findings return.
    Assert.Equal(6, Tool.Issues(Tool.Report(Tool.Sample, $"--profile={profile}", "--disable-settings-layers=Inspect Code")).Length);
  }

  /// <summary>
  /// Builds a settings dictionary with one severity entry for each (id, severity) pair; a call with
  /// no pairs gives an empty dictionary.
  /// </summary>
  private static string Severities(params (string Id, string Severity)[] entries)
    => "<wpf:ResourceDictionary xml:space=\"preserve\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:s=\"clr-namespace:System;assembly=mscorlib\" xmlns:wpf=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">"
      + string.Concat(entries.Select(e => $"<s:String x:Key=\"/Default/CodeInspection/Highlighting/InspectionSeverities/={e.Id}/@EntryIndexedValue\">{e.Severity}</s:String>"))
      + "</wpf:ResourceDictionary>";

  [Fact]
  public void SolutionSharedSettingsRankBelowProfiles()
  {
    // The second return in A.M is unreachable, so CS0162 is its only finding; the solution's
    // shared settings set it to ERROR and p.DotSettings sets it to WARNING.
    var directory = Tool.Files(("Shop.sln", Tool.Solution("", ("P", "P/P.csproj"))),
      ("P/P.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>"),
      ("P/A.cs", "public static class A { public static int M() { return 1; return 2; } }"),
      ("Shop.sln.DotSettings", Severities(("CS0162", "ERROR"))), ("p.DotSettings", Severities(("CS0162", "WARNING"))));
    // Runs without solution-wide analysis, and Single throws unless exactly one issue is reported.
    string Severity(params string[] options) => (string)Tool.Report(Path.Combine(directory, "Shop.sln"), ["--no-swea", .. options]).Descendants("Issue").Single().Attribute("Severity");
    Assert.Equal("ERROR", Severity());
    Assert.Equal("WARNING", Severity($"--profile={Path.Combine(directory, "p.DotSettings")}"));
    // With the SolutionShared layer disabled and no profile, CS0162 falls back to WARNING.
    Assert.Equal("WARNING", Severity("--disable-settings-layers=SolutionShared"));
  }
}
