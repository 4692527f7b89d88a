/*
 * Supplies the MSBuild user profile for loading projects. Global properties come from the parsed
 * InspectCode settings. The reference and item target lists come from the raw command-line
 * settings data captured when the component is built.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.CommandLine.InspectCode.Environment.Settings;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.Console.Util;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.MsBuild;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.CommandLine.InspectCode.Unattended.MsBuild
{
  [ProjectsHostComponent]
  public class InspectCodeUserProfile : MsBuildUserProfileBase
  {
    private readonly IInspectCodeSettings mySettings;
    private readonly InspectCodeSettingsData mySettingsRaw;

    public InspectCodeUserProfile(IProductCommandLineArguments<InspectCodeSettingsData> settingArguments,
      IInspectCodeSettings settings)
    {
      mySettings = settings;
      mySettingsRaw = settingArguments.SettingsRaw;
    }
    public override IReadOnlyDictionary<string, string> GlobalProperties
    {
      get
      {
        // A new dictionary is built on every read, sized to the property count, so callers get
        // their own copy rather than the settings collection itself.
        var dictionary = new Dictionary<string, string>(mySettings.Properties.Count);
        foreach (var property in mySettings.Properties)
        {
          // Configuration and Platform are left out; every other key passes through with its value
          // unchanged, so {Configuration=Release, Foo=1} yields {Foo=1}.
          if (property.Key != "Configuration" && property.Key != "Platform")
            dictionary.Add(property.Key, property.Value);
        }
        return dictionary;
      }
    }

    /// <summary>
    /// Both target lists are returned exactly as stored in the raw settings, with no copying or
    /// filtering.
    /// </summary>
    public override IReadOnlyCollection<string> TargetsForReferences
    {
      get { return mySettingsRaw.TargetsForReferences; }
    }

    public override IReadOnlyCollection<string> TargetsForItems
    {
      get { return mySettingsRaw.TargetsForItems; }
    }
  }
}
