/*
 * Mounts the settings profile file named in the InspectCode settings as a file-backed settings
 * layer, switched on by the injected availability check. The layer is tagged with a layer id and a
 * display name so it can be told apart from other layers.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Unattended.Settings
{
  [ShellComponent]
  public class InspectCodeCustomSettingsStorage : FileSettingsStorageProviderBase
  {
    /// <summary>
    /// The priority is set one above the command-line storage mount point's priority, which ties
    /// this layer's relative order to that provider's priority class. SavingEmptyContent.Nothing is
    /// passed for the case where the content to save is empty.
    /// </summary>
    public InspectCodeCustomSettingsStorage(
      [NotNull] 
      Lifetime lifetime, 
      [NotNull]
      InspectCodeCmdSettingsStorageMountingPointProvider
        cmdSettingsStorageMountingPointProvider,
      IInspectCodeSettings settings,
      [NotNull] 
      IIsAvailable isAvailable,
      [NotNull] 
      IThreading threading,
      [NotNull] 
      IFileSystemTracker fileTracker, 
      [NotNull] 
      IFileSettingsStorageBehavior behavior,
      [NotNull] 
      InternKeyPathComponent interned)
      : base(
        lifetime, 
        "InspectCode custom settings profile", 
        GetPath(lifetime, settings),
        false,
        cmdSettingsStorageMountingPointProvider.Item.Priority + 1.0,
        isAvailable, 
        SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.Nothing, 
        threading,
        fileTracker,
        behavior, 
        interned,
        myMountsMetadata)
    {
    }

    /// <summary>
    /// The path is wrapped in a lifetime-bound property that holds the profile path as given in the
    /// settings; nothing in this class changes it afterwards.
    /// </summary>
    private static IProperty<FileSystemPath> GetPath(Lifetime lifetime, IInspectCodeSettings settings)
    {
      return new Property<FileSystemPath>(lifetime, "InspectCode.CustomSettingsProfilePath",
        settings.CustomSettingsProfile);
    }

    /// <summary>
    /// SettingsLayersSuppressor matches against these two values, so listing "InspectCode" or
    /// "Inspect Code" among the disabled layers removes this layer.
    /// </summary>
    private static readonly Dictionary<PropertyId, object> myMountsMetadata = new Dictionary<PropertyId, object>
    {
      {UserFriendlySettingsLayers.LayerId, "InspectCode"},
      {UserFriendlySettingsLayers.DisplayName, "Inspect Code"}
    };
  }
}
