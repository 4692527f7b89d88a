/*
 * Contract for building an issue consumer for a given inspection scope, output format and path
 * style. The output file is optional, and the factory may return null instead of a consumer.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.CommandLine.InspectCode.Unattended.Settings;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended
{
  public interface IInspectCodeConsumerFactory
  {
    [CanBeNull]
    IInspectCodeConsumer CreateConsumer(
        [NotNull] IEnumerable<IProjectModelElement> inspectScope,
        InspectCodeOutputFormat format,
        bool useAbsolutePaths,
        FileSystemPath outputFile = null);
  }
}
