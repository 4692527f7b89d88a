/*
 * Matches inspection findings against suppressed Roslyn diagnostics so that both can be flagged as
 * overlapped. Each call walks the new highlighting infos. Suppressed diagnostics that carry a
 * compiler id go into one container and every other info for this document goes into a second one.
 * Each new entry is checked against the opposite container, so a finding and its suppression match
 * whichever arrives first. A match needs equal ranges and the suppression's compiler id among the
 * finding's C# compiler ids; both infos are then flagged Identical and returned as overlapped, and
 * the restored list is always empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.TextControl.Data;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  public class InspectCodeHighlightingOverlapResolver :
    IHighlightingOverlapResolver
  {
    /// <summary>
    /// Used only to resolve the compiler ids of findings when a range-equal suppression is found.
    /// </summary>
    private readonly IHighlightingSettingsManager myHighlightingSettingsManager;
    private readonly IDocument myDocument;
    private readonly IPsiSourceFile mySourceFile;
    /// <summary>
    /// Findings of this document, kept across calls so that a suppression arriving later can still
    /// find them; suppressed diagnostics without a compiler id are stored here too.
    /// </summary>
    private readonly IRangeableContainer<HighlightingInfo> myHighlightings;
    /// <summary>
    /// Suppressed diagnostics that have a compiler id, kept across calls so that findings arriving
    /// later can be matched against them.
    /// </summary>
    private readonly IRangeableContainer<HighlightingInfo> mySuppressedDiagnostics;

    public InspectCodeHighlightingOverlapResolver(
      IHighlightingSettingsManager highlightingSettingsManager,
      IDocument document,
      IPsiSourceFile sourceFile,
      IShellLocks shellLocks)
    {
      myHighlightingSettingsManager = highlightingSettingsManager;
      myDocument = document;
      mySourceFile = sourceFile;

      // Both containers are built over the same document and its text length at construction time.
      var textLength = document.GetTextLength();
      myHighlightings =
        new RangeableContainer<HighlightingInfo, DefaultRangeableSet<HighlightingInfo>>(
          document, textLength, shellLocks, DefaultRangeableSet<HighlightingInfo>.Factory);
      mySuppressedDiagnostics =
        new RangeableContainer<HighlightingInfo, DefaultRangeableSet<HighlightingInfo>>(
          document, textLength, shellLocks, DefaultRangeableSet<HighlightingInfo>.Factory);
    }

    public void ResolveOverlappedPreviousHighlightings(
      IReadOnlyCollection<HighlightingInfo> newInfos,
      bool fullRehighlight,
      DocumentRange invalidationRange,
      IHighlightingOverlapResolver.Layer layer,
      IContextBoundSettingsStore settingsStore,
      Func<bool> interruptChecker,
      out IReadOnlyCollection<HighlightingInfo> overlappedPreviousHighlightingInfos,
      out IReadOnlyCollection<HighlightingInfo> restoredPreviousHighlightingInfos)
    {
      var localList = new LocalList<HighlightingInfo>();
      foreach (var info in newInfos)
      {
        var documentRange = info.Range;
        // Infos from another document cannot be matched against containers tied to myDocument, so
        // they are never stored; suppressed ones are still flagged and returned, and the rest are
        // simply skipped.
        if (documentRange.Document != myDocument)
        {
          if (info.Highlighting is IRoslynDiagnosticHighlighting {IsSuppressed: true})
          {
            info.Overlapped = OverlapKind.Identical;
            localList.Add(info);
          }

          continue;
        }
        else if (info.Highlighting is IRoslynDiagnosticHighlighting {IsSuppressed: true} highlighting)
        {
          var compilerId = highlighting.CompilerId;
          // A suppressed diagnostic without a compiler id cannot be matched by id, so it falls
          // through and is stored like an ordinary finding.
          if (compilerId != null)
          {
            // An alternative implementation would be to override GetHighlightingComparerEx. It differs in that if a
            // suppression is added later, it will update the CompilerId list. We prefer this method as we don't
            // need to implement UpdateLiveInfo to update filtered/suppressed list - that info lives here
            mySuppressedDiagnostics.Add(info);
            info.Overlapped = OverlapKind.Identical;
            localList.Add(info);

            // Handles findings that arrived before this suppression; the loop below handles those
            // that arrive after, so the order of arrival does not matter.
            foreach (var result in myHighlightings.GetAllInRange(info.Range.TextRange))
            {
              // A custom disable range on the earlier finding takes precedence over its own
              // highlighted range.
              var resultDisableRange =
                (result.Highlighting as IHighlightingWithCustomDisableRange)?.GetDisableRange().TextRange ??
                result.Range.TextRange;
              // The match needs both an equal range and the suppression's compiler id among the
              // earlier finding's compiler ids, resolved here for C#.
              if (resultDisableRange.Equals(info.Range.TextRange)
                  && result.GetCompilerIds(myHighlightingSettingsManager, mySourceFile, CSharpLanguage.Instance)
                    .Contains(compilerId))
              {
                localList.Add(result);
                result.Overlapped = OverlapKind.Identical;
              }
            }

            // Skips storing the suppression in myHighlightings, so one suppression is never
            // treated as a finding for another.
            continue;
          }
        }

        // Stored before the check so that a suppression arriving in a later call can still match
        // it.
        myHighlightings.Add(info);

        var disableRange = (info.Highlighting as IHighlightingWithCustomDisableRange)?.GetDisableRange().TextRange ??
                           info.Range.TextRange;
        // Compiler ids are resolved lazily, only once a range-equal suppression turns up, and are
        // then reused for any further suppressions in this loop.
        IReadOnlyList<string> compilerIds = null;
        foreach (var suppressedInfo in mySuppressedDiagnostics.GetAllInRange(info.Range.TextRange))
        {
          // Example: a finding at 10..20 with no custom disable range and a suppression at 10..20
          // with id CS0168 pass this test; the finding is flagged only if its ids include CS0168.
          if (disableRange.Equals(suppressedInfo.Range.TextRange))
          {
            compilerIds ??=
              info.GetCompilerIds(myHighlightingSettingsManager, mySourceFile, CSharpLanguage.Instance);
            // The cast holds because only IRoslynDiagnosticHighlighting infos are ever added to
            // mySuppressedDiagnostics.
            var highlighting = (IRoslynDiagnosticHighlighting)suppressedInfo.Highlighting;
            if (compilerIds.Contains(highlighting.CompilerId))
            {
              localList.Add(info);
              info.Overlapped = OverlapKind.Identical;
            }
          }
        }
      }

      overlappedPreviousHighlightingInfos = localList.ReadOnlyList();
      restoredPreviousHighlightingInfos = EmptyList<HighlightingInfo>.ReadOnly;
    }

    public void Clear(IHighlightingOverlapResolver.Layer layerMask)
    {
    }
  }
}
