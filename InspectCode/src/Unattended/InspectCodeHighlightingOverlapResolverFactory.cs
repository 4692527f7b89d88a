/*
 * Shell-wide factory that gives each document and source file its own InspectCode overlap
 * resolver, passing on the settings manager and shell locks held by the base factory, so
 * suppression state is kept separately per document.
 */
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Psi;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  [ShellComponent]
  public class InspectCodeHighlightingOverlapResolverFactory : HighlightingOverlapResolverFactory
  {
    public InspectCodeHighlightingOverlapResolverFactory(
      IHighlightingSettingsManager highlightingSettingsManager, IShellLocks shellLocks)
      : base(highlightingSettingsManager, shellLocks)
    {
    }

    public override IHighlightingOverlapResolver Create(IDocument document, IPsiSourceFile sourceFile)
    {
      return new InspectCodeHighlightingOverlapResolver(HighlightingSettingsManager, document, sourceFile,
        ShellLocks);
    }
  }
}
