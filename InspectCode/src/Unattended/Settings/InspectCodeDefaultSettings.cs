/*
 * Supplies InspectCode's default settings layer, named after the product's technical name. Its
 * only default turns solution-wide analysis on by setting the analysis scope to SOLUTION.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.ReSharper.Psi.Web;
using JetBrains.Util;
using Severity = JetBrains.ReSharper.Feature.Services.Daemon.Severity;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings
{
    [ShellComponent]
    public class InspectCodeDefaultSettings : HaveDefaultSettings
    {
        private readonly IProductInfo myProductInfo;

        public InspectCodeDefaultSettings(ILogger logger, ISettingsSchema settingsSchema, IProductInfo productInfo)
            : base(logger, settingsSchema)
        {
            myProductInfo = productInfo;
        }

        public override string Name => $"Default {myProductInfo.ProductTechnicalName} Settings";

        public override void InitDefaultSettings(ISettingsStorageMountPoint mountPoint)
        {
            // The command-line swea and no-swea flags are written separately by
            // InspectCodeCmdSettingsInstaller.
            SetValue(mountPoint,
                (HighlightingSettings key) => key.AnalysisEnabled, AnalysisScope.SOLUTION);
        }
    }
}
