using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.CommandLine.InspectCode
{
  /// <summary>
  /// The zone of the tool's own components; InspectCodeZonesActivator turns it on.
  /// </summary>
  public interface IInspectCodeZone : IZone
  {
  }
}
