/*
 * Does for Visual Basic what the C# component does: it sets a project's default VB language level
 * from the major version of the toolset in the inspect-code settings. It passes its dependencies
 * to the base property and overrides only the default lookup, which ignores the project itself.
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
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.ProjectModel.Settings.Storages;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.VB;
using JetBrains.ReSharper.Psi.VB.Impl;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.VB
{
    [SolutionComponent]
    internal class VBLanguageLevelProjectPropertyInspectCode : VBLanguageLevelProjectProperty
    {
        /// <summary>
        /// Its Toolset is read on each call to GetDefaultLanguageLevel rather than being cached
        /// here.
        /// </summary>
        private readonly IInspectCodeSettings myInspectCodeSettings;

        public VBLanguageLevelProjectPropertyInspectCode([NotNull] Lifetime lifetime,
            IInspectCodeSettings inspectCodeSettings, [NotNull] ISettingsStore settingsStore,
            [NotNull] IShellLocks locks,
            [NotNull] ProjectSettingsStorageComponent projectSettings,
            [NotNull] ProjectPropertiesListener projectPropertiesListener,
            [NotNull] PersistentProjectItemProperties persistentProjectItemProperties)
            : base(lifetime, settingsStore, locks, projectSettings, projectPropertiesListener,
                persistentProjectItemProperties)
        {
            myInspectCodeSettings = inspectCodeSettings;
        }
        
        protected override VBLanguageLevel GetDefaultLanguageLevel(IProject project)
        {
            Version2 toolsetVersion = myInspectCodeSettings.Toolset;
            // A missing toolset gives the general default, as in the C# mapping.
            if (toolsetVersion == null)
                return VBLanguageLevel.Default;

            // Only the major part of the version counts, so toolsets 14.0 and 14.x give the same
            // level.
            switch (toolsetVersion.Major)
            {
                // Each known major has its own level: 4 gives VB11, 12 gives VB12 and 14 gives
                // VB14.
                case 4: return VBLanguageLevel.VB11;
                case 12: return VBLanguageLevel.VB12;
                case 14: return VBLanguageLevel.VB14;
                // Unlike the C# mapping, an unknown major gives VB15 rather than the default.
                default: return VBLanguageLevel.VB15;
            }
        }
    }
}
