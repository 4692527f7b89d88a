/*
 * Chooses the build tool for the solution once, when the component is constructed. It first looks
 * up the toolset version from the InspectCode settings, and if that lookup gives nothing it falls
 * back to the highest available tool. The result is exposed as CurrentBuildTool and is not changed
 * again in this class. The Changed signal is created but nothing here fires it.
 */
using JetBrains.Application.Components;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.BuildTools;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.InspectCode.Unattended.MsBuild
{
    [SolutionInstanceComponent]
    public class InspectCodeSolutionToolset : ISolutionToolset, IHideImplementation<DefaultSolutionToolsetStub>
    {
        public InspectCodeSolutionToolset(Lifetime lifetime, ILogger logger, IInspectCodeSettings settings, BuildToolContainer buildToolContainer)
        {
            // The signal lives only as long as the given lifetime.
            Changed = new SimpleSignal(lifetime, "InspectCodeSolutionToolset::Changed");

            var toolsetVersion = settings.Toolset;
            // The lookup uses an empty path and an empty environment, so it goes by version alone.
            // A null result sends control to the fallback below.
            var version = buildToolContainer.FromToolsetVersion(toolsetVersion, FileSystemPath.Empty, BuildToolEnvironment.EmptyEnvironment);
            if (version == null)
            {
                version = buildToolContainer.GetHighest(BuildToolEnvironment.EmptyEnvironment);
                // The warning appears only when a version was actually requested, so with no
                // toolset given the fallback is silent. If GetHighest also returns null,
                // CurrentBuildTool ends up null and nothing is logged.
                if (toolsetVersion != null && version != null)
                    logger.Warn("Specified toolset version {0} is not found. Using version {1}.", toolsetVersion, version.Version);
            }
            else
            {
                logger.Info("Using toolset version {0} from {1}", version.Version, version.Directory.QuoteIfNeeded());
            }

            CurrentBuildTool = version;
        }

        public IBuildTool CurrentBuildTool { get; private set; }

        public ISimpleSignal Changed { get; private set; }
    }
}
