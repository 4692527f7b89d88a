/*
 * Keeps the MSBuild host's logging level in step with the debug setting. Each time the session
 * holder gets a new session, for as long as the lifetime lasts, the level is set inside that
 * session's connection: Diagnostic when Debug is on and Info otherwise.
 */
using JetBrains.Annotations;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Platform.MsBuildHost.Models;
using JetBrains.Platform.MsBuildHost.ProjectModel;
using JetBrains.ProjectModel.ProjectsHost;
using JetBrains.ProjectModel.ProjectsHost.MsBuild;

// ReSharper disable once CheckNamespace
namespace JetBrains.CommandLine.InspectCode.Unattended.MsBuild;

[ProjectsHostComponent]
public class InspectCodeMsBuildLogging
{
  private readonly IInspectCodeSettings mySettings;

  public InspectCodeMsBuildLogging(Lifetime lifetime, MsBuildSessionHolder sessionHolder, IInspectCodeSettings settings)
  {
    mySettings = settings;

    sessionHolder.SessionProperty.Change.Advise_HasNew(lifetime, x =>
    {
      UpdateLoggingLevel(x.New);
    });
  }

  private void UpdateLoggingLevel([CanBeNull] MsBuildProjectModelSession session)
  {
    // A change to a null session leaves nothing to configure.
    if (session == null)
      return;

    session.Connection.Execute(() =>
    {
      session.Connection.ProtocolModel.LoggingLevel.Value =
        mySettings.Debug ? RdLoggingLevel.Diagnostic : RdLoggingLevel.Info;
    });
  }
}
