/*
 * Supplies the solution's project context with a target framework fixed by the InspectCode
 * settings. The constructor registers the provider for the component lifetime and logs the
 * framework when one is configured. Queries return that framework as a manual choice, or null with
 * isAutomatic true when none is set, leaving selection to automatic resolution.
 */
using System;
using JetBrains.Annotations;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Interfaces;
using JetBrains.ProjectModel.Search;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
    [SolutionComponent]
    public class InspectCodeProjectContextProvider : IProjectContextProvider
    {
        [NotNull]
        private readonly InspectCodeSettingsEvolved mySettings;

        public InspectCodeProjectContextProvider(Lifetime lifetime, ProjectContext projectContext,
                                                 InspectCodeSettingsEvolved settings, ILogger logger)
        {
            mySettings = settings;
            // Named after the provider type; nothing in this class raises it, because the
            // framework comes from settings and is not changed afterwards.
            ContextChanged = new Signal<IProjectSearchDescriptor>(GetType().FullName);
            projectContext.AddProvider(lifetime, this);

            var targetFrameworkId = mySettings.TargetFramework;
            if (!targetFrameworkId.IsNullOrDefault())
            {
                logger.Info($"Target framework: {targetFrameworkId.GetUIPresentation()}");
            }
        }

        public ISignal<IProjectSearchDescriptor> ContextChanged { get; }

        public TargetFrameworkId TryGetCurrentTargetFrameworkId(IProjectSearchDescriptor projectSearchDescriptor,
                                                                out bool isAutomatic)
        {
            // A null or default framework means no framework was configured, so the choice is
            // reported as automatic.
            if (mySettings.TargetFramework.IsNullOrDefault())
            {
                isAutomatic = true;
                return null;
            }

            isAutomatic = false;
            return mySettings.TargetFramework;
        }

        public bool TrySetCurrentTargetFrameworkId(IProjectSearchDescriptor projectSearchDescriptor,
                                                   TargetFrameworkId targetFrameworkId)
        {
            // The framework can only come from settings, so every attempt to set it throws.
            throw new InvalidOperationException();
        }
    }
}
