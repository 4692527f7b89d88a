using JetBrains.Application;
using JetBrains.ReSharper.Extenions.Settings;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  // [ShellComponent] substitutes original implementation
  [ShellComponent]
  public class DefaultExtensionManagerSettings : JetBrains.ReSharper.Extenions.Settings.DefaultExtensionManagerSettings
  { }
}
