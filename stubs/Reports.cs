// Stand-in for the platform's issue report writers: the XML report, its HTML and text transforms,
// and the issue-type catalogue. Written for this tool; not the platform's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon.SolutionAnalysis;
using JetBrains.Util;

namespace JetBrains.ReSharper.Feature.Services.Explanatory
{
  /// <summary>Gives the web page that explains an issue type.</summary>
  public interface ICodeInspectionWikiDataProvider
  {
    bool TryGetValue(string issueTypeId, out string url);
  }
}

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer
{
  internal static class ReportXml
  {
    /// <summary>
    /// Only Id, Category, Description and Severity are written. The platform's report can also give
    /// the explaining web page as a WikiUrl attribute, which comes from the wiki data provider;
    /// this stub never consults that provider.
    /// </summary>
    public static XElement IssueType(IssueType type)
      => new XElement("IssueType", new XAttribute("Id", type.Id), new XAttribute("Category", type.Category),
        new XAttribute("Description", type.Description), new XAttribute("Severity", type.Severity));

    public static void Save(XDocument document, Stream stream)
    {
      using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true);
      document.Save(writer);
    }
  }

  /// <summary>Writes the XML report: solution, inspection scope, issue types and issues by project.</summary>
  [SolutionComponent]
  public class IssuesReportWriter
  {
    private readonly ISolution mySolution;
    public IssuesReportWriter(ISolution solution) { mySolution = solution; }

    /// <summary>Paths are relative to the startup directory, or absolute when it is null.</summary>
    public void WriteReport(IProgressIndicator progress, Stream output, FileSystemPath startupDirectory, IEnumerable<IProjectModelElement> scope,
      IList<IIssue> issues)
    {
      string PathOf(FileSystemPath path) => startupDirectory == null ? path.FullPath : path.MakeRelativeTo(startupDirectory);
      var ordered = issues.OrderBy(i => i.Project.Name, StringComparer.Ordinal).ThenBy(i => ((IProjectFile)i.File.ToProjectFile()).Location.FullPath, StringComparer.Ordinal)
        .ThenBy(i => i.Range.StartOffset).ThenBy(i => i.IssueType.Id, StringComparer.Ordinal).ThenBy(i => i.Message, StringComparer.Ordinal).ToList();
      var document = new XDocument(new XElement("Report", new XAttribute("ToolsVersion", JetBrains.Application.BuildScript.GlobalDefines.FullMarketingVersionString),
        new XElement("Information",
          new XElement("Solution", PathOf(mySolution.SolutionFilePath)),
          new XElement("InspectionScope", scope.Select(e => new XElement("Element", e.Name)))),
        new XElement("IssueTypes", ordered.Select(i => i.IssueType).Distinct().OrderBy(t => t.Id, StringComparer.Ordinal).Select(ReportXml.IssueType)),
        new XElement("Issues", ordered.GroupBy(i => i.Project.Name).Select(g => new XElement("Project", new XAttribute("Name", g.Key),
          g.Select(i => new XElement("Issue", new XAttribute("TypeId", i.IssueType.Id), new XAttribute("File", PathOf(i.File.ToProjectFile().Location)),
            new XAttribute("Offset", $"{i.Range.StartOffset}-{i.Range.EndOffset}"), new XAttribute("Line", i.Line),
            new XAttribute("Message", i.Message), new XAttribute("Severity", i.GetSeverity()))))))));
      ReportXml.Save(document, output);
    }
  }

  /// <summary>Writes every issue type the analysis knows as XML.</summary>
  [ShellComponent]
  public class IssuesTypesWriter
  {
    private readonly IssueTypesManager myIssueTypesManager;
    public IssuesTypesWriter(IssueTypesManager issueTypesManager) { myIssueTypesManager = issueTypesManager; }

    public void WriteIssuesTypesReport(IProgressIndicator progress, Stream stream)
      => ReportXml.Save(new XDocument(new XElement("Report", new XAttribute("ToolsVersion", JetBrains.Application.BuildScript.GlobalDefines.FullMarketingVersionString),
        new XElement("IssueTypes", myIssueTypesManager.AllIssueTypes.OrderBy(t => t.Id, StringComparer.Ordinal).Select(ReportXml.IssueType)))), stream);
  }

  /// <summary>Turns the XML report into HTML or plain text.</summary>
  [ShellComponent]
  public class IssuesReportTransformer
  {
    public Action<IProgressIndicator, Stream> TransformToHtml(Action<IProgressIndicator, Stream> writeXml, string title)
      => Transform(writeXml, report =>
      {
        var html = new StringBuilder();
        html.Append($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body>\n");
        html.Append($"<h1>{WebUtility.HtmlEncode(title)}</h1>\n<p>Solution: {WebUtility.HtmlEncode((string)report.Element("Information")?.Element("Solution"))}</p>\n");
        foreach (var project in report.Element("Issues").Elements("Project"))
        {
          html.Append($"<h2>{WebUtility.HtmlEncode((string)project.Attribute("Name"))}</h2>\n<table border=\"1\"><tr><th>File</th><th>Line</th><th>Severity</th><th>Type</th><th>Message</th></tr>\n");
          foreach (var issue in project.Elements("Issue"))
            html.Append("<tr>" + string.Concat(new[] { "File", "Line", "Severity", "TypeId", "Message" }
              .Select(a => $"<td>{WebUtility.HtmlEncode((string)issue.Attribute(a))}</td>")) + "</tr>\n");
          html.Append("</table>\n");
        }
        html.Append($"<p>{report.Element("Issues").Descendants("Issue").Count()} issues</p>\n</body></html>\n");
        return html.ToString();
      });

    public Action<IProgressIndicator, Stream> TransformToText(Action<IProgressIndicator, Stream> writeXml, string title)
      => Transform(writeXml, report =>
      {
        var text = new StringBuilder().AppendLine(title).AppendLine("Solution " + (string)report.Element("Information")?.Element("Solution"));
        foreach (var project in report.Element("Issues").Elements("Project"))
        {
          text.AppendLine("Project " + (string)project.Attribute("Name"));
          foreach (var issue in project.Elements("Issue"))
            text.AppendLine($"  {(string)issue.Attribute("File")}:{(string)issue.Attribute("Line")} {(string)issue.Attribute("Severity")} {(string)issue.Attribute("TypeId")}: {(string)issue.Attribute("Message")}");
        }
        return text.AppendLine($"{report.Element("Issues").Descendants("Issue").Count()} issues").ToString();
      });

    private static Action<IProgressIndicator, Stream> Transform(Action<IProgressIndicator, Stream> writeXml, Func<XElement, string> render)
      => (progress, output) =>
      {
        var xml = new MemoryStream();
        writeXml(progress, xml);
        xml.Position = 0;
        var bytes = new UTF8Encoding(false).GetBytes(render(XDocument.Load(xml).Root));
        output.Write(bytes, 0, bytes.Length);
      };
  }
}
