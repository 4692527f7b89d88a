/*
 * Creates one flat settings storage and exposes it as the only mount point in Items. The mount
 * point uses the default mount path, global sections fallback, hierarchy-storage priority, and is
 * always available. The collection is bound to the lifetime given to the constructor.
 * InspectCodeCmdSettingsInstaller writes its override into this storage.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class InspectCodeCmdSettingsStorageMountingPointProvider : IProvider<ISettingsStorageMountPoint>
  {
    private readonly ICollectionEvents<ISettingsStorageMountPoint> myMountPoints;

    public InspectCodeCmdSettingsStorageMountingPointProvider(Lifetime lifetime)
    {
      ISettingsStorage storage = new SettingsStorageFlat("InspectCodeCmdSettingsStorageMountingPointProvider.Storage", Logger.Interface);
      var mountPoint = new SettingsStorageMountPoint(storage, SettingsStorageMountPoint.MountPath.Default,
        MountPointFlags.GLOBAL_SECTIONS_FALLBACK, SettingsStorageMountPointPriorityClasses.HierarchyStorage,
        IsAvailable.Always, null);
      myMountPoints = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, "InspectCodeCmdSettingsStorageMountingPointProvider.MountPoints",
        new List<ISettingsStorageMountPoint> { mountPoint }, false);
    }

    /// <summary>
    /// Returns the same collection every time, so every caller sees the same single mount point.
    /// </summary>
    public ICollectionEvents<ISettingsStorageMountPoint> Items
    {
      get { return myMountPoints; }
    }
  }
}
