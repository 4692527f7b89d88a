/*
 * Checks once for console updates when the shell creates this component, unless the
 * no-check-for-updates setting is on. The component keeps no state.
 */
using JetBrains.Application;
using JetBrains.Application.Parts;
using JetBrains.Application.Updates;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.BatchTool.Settings;

namespace JetBrains.CommandLine.InspectCode.Unattended;

[ShellComponent(Instantiation.ContainerAsyncAnyThreadSafe)]
public class InspectCodeUpdatesTracker
{
  public InspectCodeUpdatesTracker(ICommandLineToolSettings commandLineToolSettings)
  {
    if (!commandLineToolSettings.NoCheckForUpdates)
      UpdatesManager.CheckForConsoleUpdates(ProductDetails.ReSharperInspectCodeConsole);
  }
}
