/*
 * Creates one in-memory flat settings storage when the shell component is constructed. It exposes
 * that storage as a single mount point, both directly as Item and inside a lifetime-bound
 * collection whose only member is that same Item.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings
{
  [ShellComponent]
  public class InspectCodeCmdSettingsStorageMountingPointProvider : IProvider<ISettingsStorageMountPoint>
  {
    public ISettingsStorageMountPoint Item { get; private set; }

    public ICollectionEvents<ISettingsStorageMountPoint> Items { get; private set; }

    public InspectCodeCmdSettingsStorageMountingPointProvider(Lifetime lifetime)
    {
      var storage = new SettingsStorageFlat("InspectCodeCmdSettingsStorageMountingPointProvider.Storage", Logger.Interface);

      // The mount point sits at the default path in the temporary-override write priority class,
      // works outside transactions and is always available. InspectCodeCustomSettingsStorage reads
      // its Priority to place the profile file layer relative to it.
      Item = new SettingsStorageMountPoint(storage, SettingsStorageMountPoint.MountPath.Default, MountPointFlags.OutOfTransactions,
        SettingsStorageMountPointPriorityClasses.TemporaryOverrideWriteOperations, IsAvailable.Always, null);

      Items = new CollectionEvents<ISettingsStorageMountPoint>(
        lifetime, "InspectCodeCmdSettingsStorageMountingPointProvider.MountPoints", new[] {Item});
    }
  }
}
