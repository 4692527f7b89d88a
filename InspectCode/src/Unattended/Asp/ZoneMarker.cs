/*
 * Declares that components in this namespace require the ASP language zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Psi.Asp;

namespace JetBrains.CommandLine.InspectCode.Unattended.Asp
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<ILanguageAspZone>
  {
  }
}
