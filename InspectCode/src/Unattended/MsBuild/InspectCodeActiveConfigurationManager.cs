/*
 * Sets the active solution configuration and platform from the tool's build properties. Missing
 * "Configuration" or "Platform" keys become empty strings, e.g. only Configuration=Release gives
 * ("Release", "").
 */
using JetBrains.DataFlow;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.SolutionHost.Impl;
using JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations;

namespace JetBrains.CommandLine.InspectCode.Unattended.MsBuild
{
  [ProjectsHostComponent]
  public class InspectCodeActiveConfigurationManager : DefaultActiveConfigurationManager
  {
    public InspectCodeActiveConfigurationManager(Lifetime lifetime, IInspectCodeSettings settings) : base(lifetime)
    {
      string configuration;
      string platform;

      // Set once in the constructor; a later change to the settings does not update the value.
      ActiveConfigurationAndPlatform.SetValue(
        new SolutionConfigurationAndPlatform(
          settings.Properties.TryGetValue("Configuration", out configuration) ? configuration : "",
          settings.Properties.TryGetValue("Platform", out platform) ? platform : ""));
    }
  }
}
