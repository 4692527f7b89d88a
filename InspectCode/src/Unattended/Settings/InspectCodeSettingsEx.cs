/*
 * Pairs each requested output format with the file that format's report is written to, deriving
 * one path per format when several are requested.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings;

public static class InspectCodeSettingsEx
{
  public static IEnumerable<(InspectCodeOutputFormat format, FileSystemPath outputFile)> GetOutputFilesAndFormats(
    this IInspectCodeSettings settings)
  {
    // A single format keeps OutputFile unchanged, whatever its extension.
    if (settings.Format.IsSingle())
    {
      yield return (settings.Format.SingleItem(), settings.OutputFile);
      yield break;
    }

    foreach (var format in settings.Format)
    {
      var formatStr = format switch
      {
        InspectCodeOutputFormat.Xml => ".xml",
        InspectCodeOutputFormat.Html => ".html",
        InspectCodeOutputFormat.Text => ".txt",
        InspectCodeOutputFormat.Sarif => ".sarif",
        InspectCodeOutputFormat.Qodana => ".sarif.json",
        _ => throw new ArgumentOutOfRangeException()
      };

      // With several formats, an output path that has an extension gets that extension replaced
      // per format: out.xml with Xml and Html gives out.xml and out.html. A path without an
      // extension is treated as a directory holding report.xml, report.html and so on.
      var outputFile = !string.IsNullOrEmpty(settings.OutputFile?.ExtensionNoDot)
        ? settings.OutputFile?.ChangeExtension(formatStr)
        : settings.OutputFile?.Combine("report" + formatStr);

      yield return (format, outputFile);
    }
  }
}
