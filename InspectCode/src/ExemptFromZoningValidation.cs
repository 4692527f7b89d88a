/*
 * Provides a build step that returns an invalid-zoning result for the package containing this
 * assembly, built from every assembly the step receives.
 */
using System.Reflection;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Application.Build.Validation;
using JetBrains.Build;
using PackageZoningInvalid = JetBrains.Application.Build.Validation.ZonesValidationResult.PackageZoningInvalid;

namespace JetBrains.CommandLine.InspectCode
{
  public class ExemptFromZoningValidation
  {
    [BuildStep]
    public static PackageZoningInvalid MyZoningIsInvalid(AllAssembliesOnEverything allAssemblies)
    {
      // GetExecutingAssembly resolves to the assembly holding this code, so the result always
      // names this program's own package.
      return PackageZoningInvalid.CreateForPackageOfAssembly(Assembly.GetExecutingAssembly(), allAssemblies);
    }
  }
}
