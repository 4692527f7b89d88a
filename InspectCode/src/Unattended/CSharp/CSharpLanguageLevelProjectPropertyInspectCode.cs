/*
 * Gives the code inspection tool its default C# language level for projects, taken from the
 * toolset version in the inspect-code settings rather than from the base property's own default.
 * As a solution component it passes its dependencies to the base class and overrides only the
 * default lookup. The toolset's major version picks the level.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Persistence;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Impl;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.CSharp
{
    [SolutionComponent]
    internal class CSharpLanguageLevelProjectPropertyInspectCode : CSharpLanguageLevelProjectProperty
    {
        private readonly IInspectCodeSettings myInspectCodeSettings;

        public CSharpLanguageLevelProjectPropertyInspectCode([NotNull] Lifetime lifetime,
            IInspectCodeSettings inspectCodeSettings, [NotNull] ISettingsStore settingsStore,
            [NotNull] IShellLocks locks,
            [NotNull] ProjectSettingsStorageComponent projectSettings,
            [NotNull] ProjectPropertiesListener projectPropertiesListener,
            [NotNull] PersistentProjectItemProperties persistentProjectItemProperties)
            : base(lifetime, settingsStore, locks, projectSettings, projectPropertiesListener, persistentProjectItemProperties)
        {
            myInspectCodeSettings = inspectCodeSettings;
        }
        
        /// <summary>
        /// The project argument is not used, so every project gets the same default for a given
        /// toolset.
        /// </summary>
        protected override CSharpLanguageLevel GetDefaultLanguageLevel(IProject project)
        {
            Version2 toolsetVersion = myInspectCodeSettings.Toolset;
            // With no toolset configured, the result falls back to the general default.
            if (toolsetVersion == null)
                return CSharpLanguageLevel.Default;

            switch (toolsetVersion.Major)
            {
                // Majors 4 and 12 both map to C# 5. For example, toolset 12.0 gives CSharp50, 14.0
                // gives CSharp60, and any other major, such as 15, gives Default.
                case 4: return CSharpLanguageLevel.CSharp50;
                case 12: return CSharpLanguageLevel.CSharp50;
                case 14: return CSharpLanguageLevel.CSharp60;
                default: return CSharpLanguageLevel.Default;
            }
        }
    }
}
