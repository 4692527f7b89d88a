/*
 * Calls the tool's Main directly, through the default reference or through the x86 alias, and
 * returns its exit code with everything it printed. The other helpers set up fixtures: unique temp
 * folders, files written into them, solution text, and an XML report run that is loaded with
 * XDocument.
 */
extern alias x86;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InspectCode.Tests;

/// <summary>Runs the tool in this process as its start command would, with the console captured.</summary>
internal static class Tool
{
  public static string Sample => Path.Combine(AppContext.BaseDirectory, "data", "Sample", "Sample.sln");

  public static (int Code, string Output) Run(params string[] args)
    => Capture(() => JetBrains.CommandLine.InspectCode.InspectCodeProgram.Main(args));

  public static (int Code, string Output) RunX86(params string[] args)
    => Capture(() => x86::JetBrains.CommandLine.InspectCode.InspectCodeProgram.Main(args));

  /// <summary>
  /// Both streams go into one writer, so errors and output interleave as printed, and the originals
  /// are restored in finally even if Main throws. Console is process-wide, which is why test
  /// parallelization is disabled for the assembly.
  /// </summary>
  private static (int, string) Capture(Func<int> run)
  {
    var writer = new StringWriter();
    var (output, error) = (Console.Out, Console.Error);
    Console.SetOut(writer);
    Console.SetError(writer);
    // run() is evaluated before ToString, so the captured text covers the whole run.
    try { return (run(), writer.ToString()); }
    finally { Console.SetOut(output); Console.SetError(error); }
  }

  public static string TempDir()
  {
    // A new GUID folder per call keeps tests from seeing each other's files.
    var directory = Path.Combine(Path.GetTempPath(), "inspectcode-tests", Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(directory);
    return directory;
  }

  /// <summary>Writes the files into a new folder and gives its path.</summary>
  public static string Files(params (string Path, string Text)[] files)
  {
    var directory = TempDir();
    foreach (var (path, text) in files)
    {
      // Creates parent folders for nested paths such as App/Program.cs.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, path)));
      File.WriteAllText(Path.Combine(directory, path), text);
    }
    return directory;
  }

  /// <summary>A solution file that lists the projects, the first with the id {00000000-0000-0000-0000-000000000001};
  /// its Global section follows them.</summary>
  public static string Solution(string global, params (string Name, string Path)[] projects)
    => "Microsoft Visual Studio Solution File, Format Version 12.00\n" + string.Concat(projects.Select((p, i) =>
      $"Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{p.Name}\", \"{p.Path}\", \"{{00000000-0000-0000-0000-00000000000{i + 1}}}\"\n"
      + "EndProject\n")) + global;

  public static XDocument Report(string solution, params string[] options)
  {
    var file = Path.Combine(TempDir(), "report.xml");
    // Extra options go between the format and the solution path, which always comes last.
    var (code, output) = Run([$"-o={file}", "-f=Xml", .. options, solution]);
    Assert.True(code == 0, output);
    return XDocument.Load(file);
  }

  /// <summary>The issues as TypeId:file:line, in report order.</summary>
  public static string[] Issues(XDocument report)
    => report.Descendants("Issue").Select(i => $"{(string)i.Attribute("TypeId")}:{Path.GetFileName((string)i.Attribute("File"))}:{(string)i.Attribute("Line")}").ToArray();
}
