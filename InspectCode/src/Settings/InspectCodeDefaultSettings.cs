/*
 * Supplies InspectCode's default settings from an XML file embedded in the executing assembly. The
 * stream's disposal is tied to the caller's lifetime. A missing resource is only logged at debug
 * level, so the caller receives null and must handle that case.
 */
using System.IO;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.DataFlow;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class InspectCodeDefaultSettings : IHaveDefaultSettingsStream
  {
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly IToolLogger myLogger;

    public InspectCodeDefaultSettings(IApplicationDescriptor applicationDescriptor, IToolLogger logger)
    {
      myApplicationDescriptor = applicationDescriptor;
      myLogger = logger;
    }

    /// <summary>
    /// Display name of this defaults source, built from the product name.
    /// </summary>
    public string Name => $"Default {myApplicationDescriptor.ProductName} Settings";

    public Stream GetDefaultSettingsStream(Lifetime lifetime)
    {
      // The resource name must match the embedded file's namespace-qualified name exactly. A
      // mismatch makes GetManifestResourceStream return null rather than throw.
      Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JetBrains.CommandLine.InspectCode.resources.DefaultInspectCodeSettings.xml");
      if (manifestResourceStream == null)
      {
        myLogger.Debug("Failed to load embeded resource file with default {0} settings definition.", myApplicationDescriptor.ProductName);
      }
      else
      {
        myLogger.Debug("Embeded resource file with default {0} settings definition was loaded succesfully.", myApplicationDescriptor.ProductName);
        // Registering the stream with the lifetime closes it when the lifetime ends, so callers
        // need not dispose it themselves.
        lifetime.AddDispose(manifestResourceStream);
      }
      return manifestResourceStream;
    }
  }
}
