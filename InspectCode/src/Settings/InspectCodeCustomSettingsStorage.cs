/*
 * Mounts the custom settings profile file as a settings storage layer on top of the file-based
 * storage base class. The file path is read once from IInspectCodeSettings into a lifetime-bound
 * property. Whether the layer is active comes from the injected IIsAvailable, which
 * InspectCodeCustomSettingsAvailable decides. The layer is registered in the
 * TemporaryOverrideWriteOperations priority class.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class InspectCodeCustomSettingsStorage : FileSettingsStorageProviderBase
  {
    public InspectCodeCustomSettingsStorage([NotNull] Lifetime lifetime,
      IInspectCodeSettings settings,
      [NotNull] IIsAvailable isAvailable,
      [NotNull] IThreading threading,
      [NotNull] IFileSystemTracker fileTracker,
      [NotNull] IFileSettingsStorageBehavior behavior,
      [NotNull] InternKeyPathComponent interned)
      : base(lifetime, "InspectCode custom settings profile", GetPath(lifetime, settings), false,
        SettingsStorageMountPointPriorityClasses.TemporaryOverrideWriteOperations, isAvailable,
        SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.Yes, threading, fileTracker, behavior, interned,
        null)
    {
    }

    /// <summary>
    /// The property is created with the profile path as its initial value and lives as long as the
    /// storage's lifetime.
    /// </summary>
    private static IProperty<FileSystemPath> GetPath(Lifetime lifetime, IInspectCodeSettings settings)
      => new Property<FileSystemPath>(lifetime, "InspectCode.CustomSettingsProfilePath", settings.CustomSettingsProfile);
  }
}
